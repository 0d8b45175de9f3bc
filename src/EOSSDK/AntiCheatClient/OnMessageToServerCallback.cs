using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.AntiCheatClient
{
	/// <summary>
	/// Invoked when the AntiCheatClient needs to directly send a message to its peer AntiCheatServer
	/// </summary>
	public delegate void OnMessageToServerCallback(OnMessageToServerCallbackInfo data);

	/// <summary>
	/// Native form. The attribute must stay in step with Config, or the native caller and this
	/// delegate disagree on stack cleanup.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnMessageToServerCallbackInternal(/* const */ IntPtr data);
}
