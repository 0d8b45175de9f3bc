using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.Auth
{
	/// <summary>
	/// This notification is sent to the client when a local user's login status has changed.<br/>
	/// To register this event, call <see cref="M:Epic.OnlineServices.Auth.AuthInterface.AddNotifyLoginStatusChanged(Epic.OnlineServices.Auth.AddNotifyLoginStatusChangedOptions@,System.Object,Epic.OnlineServices.Auth.OnLoginStatusChangedCallback)" />
	/// </summary>
	public delegate void OnLoginStatusChangedCallback(LoginStatusChangedCallbackInfo data);

	/// <summary>
	/// Native form of the login status notification. It may fire repeatedly, so the delegate must
	/// stay referenced for as long as it is registered.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnLoginStatusChangedCallbackInternal(/* const */ IntPtr data);
}
