namespace Epic.OnlineServices.AntiCheatCommon
{
	/// <summary>
	/// A client's authentication status
	/// </summary>
	public enum AntiCheatCommonClientAuthStatus
	{
		/// <summary>
		/// Client authentication status is unknown or uninitialized
		/// </summary>
		Invalid,
		/// <summary>
		/// Client has a local authentication status of complete
		/// </summary>
		LocalAuthComplete,
		/// <summary>
		/// Client has a remote authentication status of complete
		/// </summary>
		RemoteAuthComplete
	}
}
