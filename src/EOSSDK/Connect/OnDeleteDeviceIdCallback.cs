using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.Connect
{
	/// <summary>
	/// Function prototype definition for callbacks passed to <see cref="M:Epic.OnlineServices.Connect.ConnectInterface.DeleteDeviceId" />
	/// </summary>
	public delegate void OnDeleteDeviceIdCallback(DeleteDeviceIdCallbackInfo data);

	/// <summary>
	/// Native form of the delete-device-ID completion. The delegate must stay reachable until it
	/// fires.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnDeleteDeviceIdCallbackInternal(/* const */ IntPtr data);
}
