using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.AntiCheatServer
{
	/// <summary>
	/// Invoked when the AntiCheatServer needs to signal the game to perform an action in request from AntiCheat.
	/// </summary>
	public delegate void OnClientActionRequiredCallback(Epic.OnlineServices.AntiCheatCommon.OnClientActionRequiredCallbackInfo data);

	/// <summary>
	/// Native form of the server's action request. Its info type is shared with the client-side
	/// peer action callback, and it is marshalled with Config's convention.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnClientActionRequiredCallbackInternal(/* const */ IntPtr data);
}
