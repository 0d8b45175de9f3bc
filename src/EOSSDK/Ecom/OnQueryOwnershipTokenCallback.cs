using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.Ecom
{
	/// <summary>
	/// Function prototype definition for callbacks passed to <see cref="M:Epic.OnlineServices.Ecom.EcomInterface.QueryOwnershipToken(Epic.OnlineServices.Ecom.QueryOwnershipTokenOptions@,System.Object,Epic.OnlineServices.Ecom.OnQueryOwnershipTokenCallback)" />
	/// </summary>
	public delegate void OnQueryOwnershipTokenCallback(QueryOwnershipTokenCallbackInfo data);

	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnQueryOwnershipTokenCallbackInternal(/* const */ IntPtr data);
}
