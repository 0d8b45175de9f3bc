using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.AntiCheatClient
{
	/// <summary>
	/// Invoked when the AntiCheatClient needs to signal to the game to perform an action in request of AntiCheat.
	/// </summary>
	public delegate void OnPeerActionRequiredCallback(Epic.OnlineServices.AntiCheatCommon.OnClientActionRequiredCallbackInfo data);

	/// <summary>
	/// Its info type comes from AntiCheatCommon and is shared with the server-side action callback.
	/// The native side passes a const pointer.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnPeerActionRequiredCallbackInternal(/* const */ IntPtr data);
}
