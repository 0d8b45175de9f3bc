// Stands in for the Epic Online Services SDK's Achievements callback-info types, which the delegates in src/EOSSDK/Achievements take: a result code (for operations) and the caller's ClientData.
namespace Epic.OnlineServices.Achievements
{
	// A notification: it carries no result code.
	public struct OnAchievementsUnlockedCallbackInfo : ICallbackInfo
	{
		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return null;
		}
	}

	// A notification: it carries no result code.
	public struct OnAchievementsUnlockedCallbackV2Info : ICallbackInfo
	{
		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return null;
		}
	}

	public struct OnQueryDefinitionsCompleteCallbackInfo : ICallbackInfo
	{
		public Result ResultCode { get; set; }

		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return ResultCode;
		}
	}

	public struct OnQueryPlayerAchievementsCompleteCallbackInfo : ICallbackInfo
	{
		public Result ResultCode { get; set; }

		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return ResultCode;
		}
	}

	public struct OnUnlockAchievementsCompleteCallbackInfo : ICallbackInfo
	{
		public Result ResultCode { get; set; }

		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return ResultCode;
		}
	}
}
