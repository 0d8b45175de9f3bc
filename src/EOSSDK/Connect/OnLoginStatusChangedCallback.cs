using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.Connect
{
	/// <summary>
	/// This notification is sent to the client when a local user's login status has changed.<br/>
	/// To register this event, call <see cref="M:Epic.OnlineServices.Connect.ConnectInterface.AddNotifyLoginStatusChanged(Epic.OnlineServices.Connect.AddNotifyLoginStatusChangedOptions@,System.Object,Epic.OnlineServices.Connect.OnLoginStatusChangedCallback)" />
	/// </summary>
	public delegate void OnLoginStatusChangedCallback(LoginStatusChangedCallbackInfo data);

	/// <summary>
	/// Native form of the login status notification. It can fire many times, so the delegate must
	/// remain referenced while it is registered.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnLoginStatusChangedCallbackInternal(/* const */ IntPtr data);
}
