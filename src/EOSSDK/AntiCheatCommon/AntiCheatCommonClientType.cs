namespace Epic.OnlineServices.AntiCheatCommon
{
	/// <summary>
	/// ProtectedClient is 0, so a default-initialised value means protected, not unknown.
	/// </summary>
	public enum AntiCheatCommonClientType
	{
		/// <summary>
		/// Client will be running with anti-cheat protection
		/// </summary>
		ProtectedClient,
		/// <summary>
		/// Client will not be running with anti-cheat protection
		/// </summary>
		UnprotectedClient,
		/// <summary>
		/// Client is an AI Bot instance
		/// </summary>
		AIBot
	}
}
