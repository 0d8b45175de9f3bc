using System;

namespace Epic.OnlineServices.Auth
{
	/// <summary>
	/// Scope flags to request from the authentication backend
	/// </summary>
	[Flags]
	public enum AuthScopeFlags
	{
		/// <summary>
		/// Do not request any specific scopes
		/// </summary>
		NoFlags = 0,
		/// <summary>
		/// Basic profile information. Includes display name and avatar url by default
		/// </summary>
		BasicProfile = 0x1,
		/// <summary>
		/// Get the friends list of the player.
		/// </summary>
		FriendsList = 0x2,
		/// <summary>
		/// Set presence for the player
		/// </summary>
		Presence = 0x4,
		/// <summary>
		/// Manage friends list on player's behalf
		/// </summary>
		FriendsManagement = 0x8,
		/// <summary>
		/// Get email address. May not be available for all authentication types or accounts.
		/// </summary>
		Email = 0x10
	}
}
