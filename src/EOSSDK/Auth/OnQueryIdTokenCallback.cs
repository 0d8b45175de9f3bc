using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.Auth
{
	/// <summary>
	/// Function prototype definition for callbacks passed to <see cref="M:Epic.OnlineServices.Auth.AuthInterface.QueryIdToken(Epic.OnlineServices.Auth.QueryIdTokenOptions@,System.Object,Epic.OnlineServices.Auth.OnQueryIdTokenCallback)" />
	/// </summary>
	public delegate void OnQueryIdTokenCallback(QueryIdTokenCallbackInfo data);

	/// <summary>
	/// Unmanaged signature for the ID token query completion. It receives only a pointer to the
	/// result data.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnQueryIdTokenCallbackInternal(/* const */ IntPtr data);
}
