using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.Connect
{
	/// <summary>
	/// Function prototype definition for callbacks passed to <see cref="M:Epic.OnlineServices.Connect.ConnectInterface.CreateDeviceId" />
	/// </summary>
	public delegate void OnCreateDeviceIdCallback(CreateDeviceIdCallbackInfo data);

	/// <summary>
	/// Native form of the create-device-ID completion. The data arrives by const pointer.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnCreateDeviceIdCallbackInternal(/* const */ IntPtr data);
}
