using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.Ecom
{
	/// <summary>
	/// Function prototype definition for callbacks passed to <see cref="M:Epic.OnlineServices.Ecom.EcomInterface.Checkout(Epic.OnlineServices.Ecom.CheckoutOptions@,System.Object,Epic.OnlineServices.Ecom.OnCheckoutCallback)" />
	/// </summary>
	public delegate void OnCheckoutCallback(CheckoutCallbackInfo data);

	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnCheckoutCallbackInternal(/* const */ IntPtr data);
}
