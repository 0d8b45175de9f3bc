namespace Epic.OnlineServices.Friends
{
	/// <summary>
	/// Relation to the local player. NotFriends is 0, so a default value means no friendship and no
	/// pending invite.
	/// </summary>
	public enum FriendsStatus
	{
		/// <summary>
		/// User is not friends with the local player
		/// </summary>
		NotFriends,
		/// <summary>
		/// Local player sent an invite to this user
		/// </summary>
		InviteSent,
		/// <summary>
		/// Local player received an invite from this user
		/// </summary>
		InviteReceived,
		/// <summary>
		/// User is currently friends with the local player
		/// </summary>
		Friends
	}
}
