using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.Connect
{
	/// <summary>
	/// Function prototype definition for callbacks passed to <see cref="M:Epic.OnlineServices.Connect.ConnectInterface.VerifyIdToken(Epic.OnlineServices.Connect.VerifyIdTokenOptions@,System.Object,Epic.OnlineServices.Connect.OnVerifyIdTokenCallback)" />.
	/// </summary>
	public delegate void OnVerifyIdTokenCallback(VerifyIdTokenCallbackInfo data);

	/// <summary>
	/// Native form of the ID token verification completion. It is separate from Auth's delegate of
	/// the same name.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnVerifyIdTokenCallbackInternal(/* const */ IntPtr data);
}
