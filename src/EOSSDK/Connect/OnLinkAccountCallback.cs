using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.Connect
{
	/// <summary>
	/// Function prototype definition for callbacks passed to <see cref="M:Epic.OnlineServices.Connect.ConnectInterface.LinkAccount(Epic.OnlineServices.Connect.LinkAccountOptions@,System.Object,Epic.OnlineServices.Connect.OnLinkAccountCallback)" />
	/// </summary>
	public delegate void OnLinkAccountCallback(LinkAccountCallbackInfo data);

	/// <summary>
	/// Unmanaged signature for the link-account completion. It is distinct from the Auth
	/// namespace's delegate of the same name.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnLinkAccountCallbackInternal(/* const */ IntPtr data);
}
