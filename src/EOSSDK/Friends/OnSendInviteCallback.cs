using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.Friends
{
	/// <summary>
	/// Function prototype definition for callbacks passed to <see cref="M:Epic.OnlineServices.Friends.FriendsInterface.SendInvite(Epic.OnlineServices.Friends.SendInviteOptions@,System.Object,Epic.OnlineServices.Friends.OnSendInviteCallback)" />
	/// </summary>
	public delegate void OnSendInviteCallback(SendInviteCallbackInfo data);

	/// <summary>
	/// Native form of the send-invite completion. The pointer is const and the data is only read
	/// through it.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnSendInviteCallbackInternal(/* const */ IntPtr data);
}
