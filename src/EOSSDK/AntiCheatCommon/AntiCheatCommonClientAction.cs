namespace Epic.OnlineServices.AntiCheatCommon
{
	/// <summary>
	/// Actions the anti-cheat asks the game to take on a client. Values are implicit, so the member
	/// order must match the native numbering.
	/// </summary>
	public enum AntiCheatCommonClientAction
	{
		/// <summary>
		/// Client action is unknown or uninitialized
		/// </summary>
		Invalid,
		/// <summary>
		/// Remove the player from the game session. Typically due to blatant cheating or other
		/// untrustworthy action. This appears as a disconnect to the player.
		/// </summary>
		RemovePlayer
	}
}
