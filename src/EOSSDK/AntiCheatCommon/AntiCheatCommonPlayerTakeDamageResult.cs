namespace Epic.OnlineServices.AntiCheatCommon
{
	/// <summary>
	/// Outcome of damage. None is 0, so an unset field reads as unspecified rather than downed.
	/// </summary>
	public enum AntiCheatCommonPlayerTakeDamageResult
	{
		/// <summary>
		/// The result of the taken damage is unknown or not specified
		/// </summary>
		None,
		/// <summary>
		/// Player is downed from the damage
		/// </summary>
		Downed,
		/// <summary>
		/// Player is eliminated from the damage
		/// </summary>
		Eliminated
	}
}
