using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.Auth
{
	/// <summary>
	/// Function prototype definition for callbacks passed to <see cref="M:Epic.OnlineServices.Auth.AuthInterface.DeletePersistentAuth(Epic.OnlineServices.Auth.DeletePersistentAuthOptions@,System.Object,Epic.OnlineServices.Auth.OnDeletePersistentAuthCallback)" />
	/// </summary>
	public delegate void OnDeletePersistentAuthCallback(DeletePersistentAuthCallbackInfo data);

	/// <summary>
	/// Native form of the delete-persistent-auth completion. It uses Config's convention, so the
	/// native caller and this delegate agree on who cleans up the stack.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnDeletePersistentAuthCallbackInternal(/* const */ IntPtr data);
}
