using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.Friends
{
	/// <summary>
	/// Function prototype definition for callbacks passed to <see cref="M:Epic.OnlineServices.Friends.FriendsInterface.AcceptInvite" />
	/// </summary>
	public delegate void OnAcceptInviteCallback(AcceptInviteCallbackInfo data);

	/// <summary>
	/// Native form of the accept-invite completion. The data arrives by const pointer.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnAcceptInviteCallbackInternal(/* const */ IntPtr data);
}
