using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.KWS
{
	/// <summary>
	/// Register to receive Permissions Update notifications.
	/// </summary>
	public delegate void OnPermissionsUpdateReceivedCallback(PermissionsUpdateReceivedCallbackInfo data);

	/// <summary>
	/// Native form of the permissions update notification. Keep the delegate referenced while it is
	/// registered.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnPermissionsUpdateReceivedCallbackInternal(/* const */ IntPtr data);
}
