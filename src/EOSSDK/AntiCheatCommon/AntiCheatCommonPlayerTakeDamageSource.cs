namespace Epic.OnlineServices.AntiCheatCommon
{
	/// <summary>
	/// Source of damage. The implicit values are None = 0, Player = 1, NonPlayerCharacter = 2 and
	/// World = 3, and they must match the native enum.
	/// </summary>
	public enum AntiCheatCommonPlayerTakeDamageSource
	{
		/// <summary>
		/// The damage's source is unknown or not specified
		/// </summary>
		None,
		/// <summary>
		/// The damage came from another player
		/// </summary>
		Player,
		/// <summary>
		/// The damage came from a Non-Player Character (NPC)
		/// </summary>
		NonPlayerCharacter,
		/// <summary>
		/// The damage came from the world terrain or environment
		/// </summary>
		World
	}
}
