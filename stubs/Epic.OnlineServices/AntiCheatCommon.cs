// Stands in for the Epic Online Services SDK's AntiCheatCommon callback-info types, which the delegates in src/EOSSDK/AntiCheatClient and AntiCheatServer take: a result code (for operations) and the caller's ClientData.
namespace Epic.OnlineServices.AntiCheatCommon
{
	// A notification: it carries no result code.
	public struct OnClientActionRequiredCallbackInfo : ICallbackInfo
	{
		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return null;
		}
	}

	// A notification: it carries no result code.
	public struct OnClientAuthStatusChangedCallbackInfo : ICallbackInfo
	{
		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return null;
		}
	}

	// A notification: it carries no result code.
	public struct OnMessageToClientCallbackInfo : ICallbackInfo
	{
		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return null;
		}
	}
}
