// Stands in for the Epic Online Services SDK's KWS callback-info types, which the delegates in src/EOSSDK/KWS take: a result code (for operations) and the caller's ClientData.
namespace Epic.OnlineServices.KWS
{
	public struct CreateUserCallbackInfo : ICallbackInfo
	{
		public Result ResultCode { get; set; }

		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return ResultCode;
		}
	}

	// A notification: it carries no result code.
	public struct PermissionsUpdateReceivedCallbackInfo : ICallbackInfo
	{
		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return null;
		}
	}

	public struct QueryAgeGateCallbackInfo : ICallbackInfo
	{
		public Result ResultCode { get; set; }

		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return ResultCode;
		}
	}

	public struct QueryPermissionsCallbackInfo : ICallbackInfo
	{
		public Result ResultCode { get; set; }

		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return ResultCode;
		}
	}
}
