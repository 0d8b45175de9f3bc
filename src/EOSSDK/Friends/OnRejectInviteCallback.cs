using System;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.Friends
{
	/// <summary>
	/// Function prototype definition for callbacks passed to <see cref="M:Epic.OnlineServices.Friends.FriendsInterface.RejectInvite" />
	/// </summary>
	public delegate void OnRejectInviteCallback(RejectInviteCallbackInfo data);

	/// <summary>
	/// Native form of the reject-invite completion. It is marshalled with Config's convention.
	/// </summary>
	[UnmanagedFunctionPointer(Config.LibraryCallingConvention)]
	internal delegate void OnRejectInviteCallbackInternal(/* const */ IntPtr data);
}
