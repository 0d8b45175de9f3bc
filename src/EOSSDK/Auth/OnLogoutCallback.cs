using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.Auth
{
	/// <summary>
	/// Function prototype definition for callbacks passed to <see cref="M:Epic.OnlineServices.Auth.AuthInterface.Logout(Epic.OnlineServices.Auth.LogoutOptions@,System.Object,Epic.OnlineServices.Auth.OnLogoutCallback)" />
	/// </summary>
	public delegate void OnLogoutCallback(LogoutCallbackInfo data);

	/// <summary>
	/// Native form of the logout completion. The calling convention must match the native library,
	/// or the stack is corrupted on return.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnLogoutCallbackInternal(/* const */ IntPtr data);
}
