using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.Friends
{
	/// <summary>
	/// Register to receive notifications that a user's friends list has been changed.
	/// </summary>
	public delegate void OnFriendsUpdateCallback(OnFriendsUpdateInfo data);

	/// <summary>
	/// Native form of the friends update notification. It stays registered, so the delegate must
	/// stay referenced.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnFriendsUpdateCallbackInternal(/* const */ IntPtr data);
}
