using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.Auth
{
	/// <summary>
	/// Function prototype definition for callbacks passed to <see cref="M:Epic.OnlineServices.Auth.AuthInterface.Login(Epic.OnlineServices.Auth.LoginOptions@,System.Object,Epic.OnlineServices.Auth.OnLoginCallback)" />
	/// </summary>
	public delegate void OnLoginCallback(LoginCallbackInfo data);

	/// <summary>
	/// Native form of the login completion. The data arrives as a const pointer and is read, not
	/// written.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnLoginCallbackInternal(/* const */ IntPtr data);
}
