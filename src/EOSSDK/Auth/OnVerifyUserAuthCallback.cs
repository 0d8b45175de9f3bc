using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.Auth
{
	/// <summary>
	/// Function prototype definition for callbacks passed to <see cref="M:Epic.OnlineServices.Auth.AuthInterface.VerifyUserAuth(Epic.OnlineServices.Auth.VerifyUserAuthOptions@,System.Object,Epic.OnlineServices.Auth.OnVerifyUserAuthCallback)" />
	/// </summary>
	public delegate void OnVerifyUserAuthCallback(VerifyUserAuthCallbackInfo data);

	/// <summary>
	/// Native form of the user auth verification completion. The pointer is const, and the delegate
	/// must outlive the pending native call.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnVerifyUserAuthCallbackInternal(/* const */ IntPtr data);
}
