using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.Connect
{
	/// <summary>
	/// Function prototype definition for callbacks passed to <see cref="M:Epic.OnlineServices.Connect.ConnectInterface.TransferDeviceIdAccount" />
	/// </summary>
	public delegate void OnTransferDeviceIdAccountCallback(TransferDeviceIdAccountCallbackInfo data);

	/// <summary>
	/// Native form of the device ID transfer completion. The data arrives as a pointer only.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnTransferDeviceIdAccountCallbackInternal(/* const */ IntPtr data);
}
