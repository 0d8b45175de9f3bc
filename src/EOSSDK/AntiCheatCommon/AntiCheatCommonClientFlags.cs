using System;

namespace Epic.OnlineServices.AntiCheatCommon
{
	/// <summary>
	/// Bit flags describing a client. Members must stay powers of two so they combine with bitwise
	/// OR.
	/// </summary>
	[Flags]
	public enum AntiCheatCommonClientFlags
	{
		None = 0,
		/// <summary>
		/// Set if this client is running with administrator privileges
		/// </summary>
		Admin = 1
	}
}
