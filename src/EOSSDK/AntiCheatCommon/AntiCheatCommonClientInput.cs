namespace Epic.OnlineServices.AntiCheatCommon
{
	/// <summary>
	/// Client input device. Values are implicit and start at Unknown = 0, so reordering changes
	/// what the native side receives.
	/// </summary>
	public enum AntiCheatCommonClientInput
	{
		/// <summary>
		/// Input device type is unknown
		/// </summary>
		Unknown,
		MouseKeyboard,
		Gamepad,
		TouchInput
	}
}
