// Stands in for the Epic Online Services SDK's AntiCheatClient callback-info types, which the delegates in src/EOSSDK/AntiCheatClient take: a result code (for operations) and the caller's ClientData.
namespace Epic.OnlineServices.AntiCheatClient
{
	// A notification: it carries no result code.
	public struct OnMessageToServerCallbackInfo : ICallbackInfo
	{
		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return null;
		}
	}
}
