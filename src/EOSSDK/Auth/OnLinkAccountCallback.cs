using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.Auth
{
	/// <summary>
	/// Function prototype definition for callbacks passed to <see cref="M:Epic.OnlineServices.Auth.AuthInterface.LinkAccount(Epic.OnlineServices.Auth.LinkAccountOptions@,System.Object,Epic.OnlineServices.Auth.OnLinkAccountCallback)" />
	/// </summary>
	public delegate void OnLinkAccountCallback(LinkAccountCallbackInfo data);

	/// <summary>
	/// Unmanaged signature for the link-account completion. The delegate handed to native code must
	/// stay reachable until the callback has run.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnLinkAccountCallbackInternal(/* const */ IntPtr data);
}
