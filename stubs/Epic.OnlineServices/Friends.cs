// Stands in for the Epic Online Services SDK's Friends callback-info types, which the delegates in src/EOSSDK/Friends take: a result code (for operations) and the caller's ClientData.
namespace Epic.OnlineServices.Friends
{
	public struct AcceptInviteCallbackInfo : ICallbackInfo
	{
		public Result ResultCode { get; set; }

		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return ResultCode;
		}
	}

	// A notification: it carries no result code.
	public struct OnFriendsUpdateInfo : ICallbackInfo
	{
		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return null;
		}
	}

	public struct QueryFriendsCallbackInfo : ICallbackInfo
	{
		public Result ResultCode { get; set; }

		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return ResultCode;
		}
	}

	public struct RejectInviteCallbackInfo : ICallbackInfo
	{
		public Result ResultCode { get; set; }

		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return ResultCode;
		}
	}

	public struct SendInviteCallbackInfo : ICallbackInfo
	{
		public Result ResultCode { get; set; }

		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return ResultCode;
		}
	}
}
