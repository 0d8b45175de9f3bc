using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.Connect
{
	/// <summary>
	/// This notification is sent to the client when a Product User ID is about to become expired.<br/>
	/// To register this event, call <see cref="M:Epic.OnlineServices.Connect.ConnectInterface.AddNotifyAuthExpiration(Epic.OnlineServices.Connect.AddNotifyAuthExpirationOptions@,System.Object,Epic.OnlineServices.Connect.OnAuthExpirationCallback)" />.
	/// </summary>
	public delegate void OnAuthExpirationCallback(AuthExpirationCallbackInfo data);

	/// <summary>
	/// Native form of the expiration notification. It is registered for repeated delivery, so the
	/// delegate must stay referenced until it is removed, or the collector may free it.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnAuthExpirationCallbackInternal(/* const */ IntPtr data);
}
