using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.Connect
{
	/// <summary>
	/// Function prototype definition for callbacks passed to <see cref="M:Epic.OnlineServices.Connect.ConnectInterface.UnlinkAccount(Epic.OnlineServices.Connect.UnlinkAccountOptions@,System.Object,Epic.OnlineServices.Connect.OnUnlinkAccountCallback)" />
	/// </summary>
	public delegate void OnUnlinkAccountCallback(UnlinkAccountCallbackInfo data);

	/// <summary>
	/// Native form of the unlink completion. The delegate passed to native code must stay alive
	/// until the callback runs.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnUnlinkAccountCallbackInternal(/* const */ IntPtr data);
}
