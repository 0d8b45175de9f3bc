using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.Ecom
{
	/// <summary>
	/// Function prototype definition for callbacks passed to <see cref="M:Epic.OnlineServices.Ecom.EcomInterface.QueryEntitlements(Epic.OnlineServices.Ecom.QueryEntitlementsOptions@,System.Object,Epic.OnlineServices.Ecom.OnQueryEntitlementsCallback)" />
	/// </summary>
	public delegate void OnQueryEntitlementsCallback(QueryEntitlementsCallbackInfo data);

	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnQueryEntitlementsCallbackInternal(/* const */ IntPtr data);
}
