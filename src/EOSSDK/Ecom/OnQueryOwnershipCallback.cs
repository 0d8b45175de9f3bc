using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.Ecom
{
	/// <summary>
	/// Function prototype definition for callbacks passed to <see cref="M:Epic.OnlineServices.Ecom.EcomInterface.QueryOwnership(Epic.OnlineServices.Ecom.QueryOwnershipOptions@,System.Object,Epic.OnlineServices.Ecom.OnQueryOwnershipCallback)" />
	/// </summary>
	public delegate void OnQueryOwnershipCallback(QueryOwnershipCallbackInfo data);

	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnQueryOwnershipCallbackInternal(/* const */ IntPtr data);
}
