namespace Epic.OnlineServices.Ecom
{
	/// <summary>
	/// Authoritative status of whether or not a user owns an item or not
	/// </summary>
	public enum OwnershipStatus
	{
		/// <summary>
		/// User definitively does not own this item
		/// </summary>
		NotOwned,
		/// <summary>
		/// User definitively owns this item
		/// </summary>
		Owned
	}
}
