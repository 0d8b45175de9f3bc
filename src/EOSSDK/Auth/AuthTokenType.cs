namespace Epic.OnlineServices.Auth
{
	/// <summary>
	/// Token kind. Client is 0, so a default value means a client token, not a user token.
	/// </summary>
	public enum AuthTokenType
	{
		/// <summary>
		/// Client token containing no user information
		/// </summary>
		Client,
		/// <summary>
		/// User token
		/// </summary>
		User
	}
}
