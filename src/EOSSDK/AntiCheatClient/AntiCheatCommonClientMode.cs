namespace Epic.OnlineServices.AntiCheatClient
{
	/// <summary>
	/// Operating mode of the anti-cheat client.
	/// </summary>
	public enum AntiCheatClientMode
	{
		/// <summary>
		/// Client/Server is unknown/invalid.
		/// </summary>
		Invalid = 0,
		/// <summary>
		/// Client/Server separated. The developer needs to ensure the client code runs as for the
		/// client. And the server code runs on the server.
		/// </summary>
		ClientServer,
		/// <summary>
		/// Peer-to-peer. Both client and server functions are used.
		/// </summary>
		PeerToPeer
	}
}
