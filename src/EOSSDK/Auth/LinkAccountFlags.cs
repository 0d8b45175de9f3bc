using System;

namespace Epic.OnlineServices.Auth
{
	/// <summary>
	/// The flags used when linking accounts.
	/// </summary>
	[Flags]
	public enum LinkAccountFlags
	{
		/// <summary>
		/// Do not request any linked features
		/// </summary>
		NoFlags = 0,
		/// <summary>
		/// Required to work correctly on NX, allows multiple NSA ids to link to the same epic account.
		/// </summary>
		NintendoNsaId = 0x1
	}
}
