namespace Epic.OnlineServices.AntiCheatCommon
{
	/// <summary>
	/// Types of events that the game passes into <see cref="Epic.OnlineServices.AntiCheatServer.AntiCheatServerInterface.LogEvent" />.
	/// </summary>
	public enum AntiCheatCommonEventType
	{
		/// <summary>
		/// The event type is unknown or uninitialized.
		/// </summary>
		Invalid = 0,
		/// <summary>
		/// A game event that applies to the game effects in general.
		/// </summary>
		GameEvent = 1,
		/// <summary>
		/// An event that affects a single player's entities.
		/// </summary>
		PlayerEvent = 2
	}
}
