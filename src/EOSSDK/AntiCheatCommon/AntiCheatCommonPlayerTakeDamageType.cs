namespace Epic.OnlineServices.AntiCheatCommon
{
	/// <summary>
	/// Kind of damage. The implicit values are None = 0, PointDamage = 1, RadialDamage = 2 and
	/// DamageOverTime = 3; adding a member anywhere but the end shifts later values.
	/// </summary>
	public enum AntiCheatCommonPlayerTakeDamageType
	{
		/// <summary>
		/// The damage type is unknown or not specified
		/// </summary>
		None,
		/// <summary>
		/// Point damage is damage that is applied to a point in space, and falls off over distance from that point. It can also be completely directional.
		/// </summary>
		PointDamage,
		/// <summary>
		/// Radial damage is damage that is applied to all targets in a radius from an origin.
		/// </summary>
		RadialDamage,
		/// <summary>
		/// Damage over time, or DOT, is damage that is done on an on-going basis
		/// </summary>
		DamageOverTime
	}
}
