using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.Auth
{
	/// <summary>
	/// Function prototype definition for callbacks passed to <see cref="M:Epic.OnlineServices.Auth.AuthInterface.VerifyIdToken(Epic.OnlineServices.Auth.VerifyIdTokenOptions@,System.Object,Epic.OnlineServices.Auth.OnVerifyIdTokenCallback)" />.
	/// </summary>
	public delegate void OnVerifyIdTokenCallback(VerifyIdTokenCallbackInfo data);

	/// <summary>
	/// Native form of the ID token verification completion. It is marshalled with Config's
	/// convention like every other callback here.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnVerifyIdTokenCallbackInternal(/* const */ IntPtr data);
}
