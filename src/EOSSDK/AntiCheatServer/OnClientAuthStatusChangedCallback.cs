using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.AntiCheatServer
{
	/// <summary>
	/// Invoked when the AntiCheatClient's authentication status has changed.
	/// </summary>
	public delegate void OnClientAuthStatusChangedCallback(Epic.OnlineServices.AntiCheatCommon.OnClientAuthStatusChangedCallbackInfo data);

	/// <summary>
	/// Native form of the server-side auth status change. The data is read through a const pointer
	/// and shares its type with the client side.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnClientAuthStatusChangedCallbackInternal(/* const */ IntPtr data);
}
