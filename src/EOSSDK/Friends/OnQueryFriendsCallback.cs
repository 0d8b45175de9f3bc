using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.Friends
{
	/// <summary>
	/// Function prototype definition for callbacks passed to <see cref="M:Epic.OnlineServices.Friends.FriendsInterface.QueryFriends(Epic.OnlineServices.Friends.QueryFriendsOptions@,System.Object,Epic.OnlineServices.Friends.OnQueryFriendsCallback)" />
	/// </summary>
	public delegate void OnQueryFriendsCallback(QueryFriendsCallbackInfo data);

	/// <summary>
	/// Native form of the friends query completion. The delegate must be kept reachable until
	/// native code invokes it.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnQueryFriendsCallbackInternal(/* const */ IntPtr data);
}
