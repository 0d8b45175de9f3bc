namespace Epic.OnlineServices.AntiCheatCommon
{
	/// <summary>
	/// Client platform. Unknown is 0 and the rest follow in order, so new members belong at the
	/// end.
	/// </summary>
	public enum AntiCheatCommonClientPlatform
	{
		/// <summary>
		/// Platform is unknown
		/// </summary>
		Unknown,
		Windows,
		Mac,
		Linux,
		Xbox,
		PlayStation,
		Nintendo,
		iOS,
		Android
	}
}
