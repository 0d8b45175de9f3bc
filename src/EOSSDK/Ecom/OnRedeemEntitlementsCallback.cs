using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.Ecom
{
	/// <summary>
	/// Function prototype definition for callbacks passed to <see cref="M:Epic.OnlineServices.Ecom.EcomInterface.RedeemEntitlements(Epic.OnlineServices.Ecom.RedeemEntitlementsOptions@,System.Object,Epic.OnlineServices.Ecom.OnRedeemEntitlementsCallback)" />
	/// </summary>
	public delegate void OnRedeemEntitlementsCallback(RedeemEntitlementsCallbackInfo data);

	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnRedeemEntitlementsCallbackInternal(/* const */ IntPtr data);
}
