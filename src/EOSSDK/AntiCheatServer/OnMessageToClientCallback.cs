using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.AntiCheatServer
{
	/// <summary>
	/// Invoked when the AntiCheatServer needs to directly send a message to its peer AntiCheatClient
	/// </summary>
	public delegate void OnMessageToClientCallback(Epic.OnlineServices.AntiCheatCommon.OnMessageToClientCallbackInfo data);

	/// <summary>
	/// Native form of the server's outgoing message. The client's message-to-peer callback uses the
	/// same info type, passed here as a pointer.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnMessageToClientCallbackInternal(/* const */ IntPtr data);
}
