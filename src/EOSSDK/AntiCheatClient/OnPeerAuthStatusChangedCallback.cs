using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.AntiCheatClient
{
	/// <summary>
	/// Invoked when the AntiCheatClient's authentication status has changed.
	/// </summary>
	public delegate void OnPeerAuthStatusChangedCallback(Epic.OnlineServices.AntiCheatCommon.OnClientAuthStatusChangedCallbackInfo data);

	/// <summary>
	/// Shares its info type with the server's auth status callback. The native data arrives as a
	/// read-only pointer.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnPeerAuthStatusChangedCallbackInternal(/* const */ IntPtr data);
}
