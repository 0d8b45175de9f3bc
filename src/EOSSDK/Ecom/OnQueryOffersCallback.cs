using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.Ecom
{
	/// <summary>
	/// Function prototype definition for callbacks passed to <see cref="M:Epic.OnlineServices.Ecom.EcomInterface.QueryOffers(Epic.OnlineServices.Ecom.QueryOffersOptions@,System.Object,Epic.OnlineServices.Ecom.OnQueryOffersCallback)" />
	/// </summary>
	public delegate void OnQueryOffersCallback(QueryOffersCallbackInfo data);

	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnQueryOffersCallbackInternal(/* const */ IntPtr data);
}
