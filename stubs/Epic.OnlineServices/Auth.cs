// Stands in for the Epic Online Services SDK's Auth callback-info types, which the delegates in src/EOSSDK/Auth take: a result code (for operations) and the caller's ClientData.
namespace Epic.OnlineServices.Auth
{
	public struct DeletePersistentAuthCallbackInfo : ICallbackInfo
	{
		public Result ResultCode { get; set; }

		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return ResultCode;
		}
	}

	public struct LinkAccountCallbackInfo : ICallbackInfo
	{
		public Result ResultCode { get; set; }

		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return ResultCode;
		}
	}

	/// <summary>
	/// The SDK's LoginCallbackInfo also reports the signed-in user's LocalUserId, which this stub
	/// lacks.
	/// </summary>
	public struct LoginCallbackInfo : ICallbackInfo
	{
		public Result ResultCode { get; set; }

		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return ResultCode;
		}
	}

	// A notification: it carries no result code.
	public struct LoginStatusChangedCallbackInfo : ICallbackInfo
	{
		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return null;
		}
	}

	public struct LogoutCallbackInfo : ICallbackInfo
	{
		public Result ResultCode { get; set; }

		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return ResultCode;
		}
	}

	public struct QueryIdTokenCallbackInfo : ICallbackInfo
	{
		public Result ResultCode { get; set; }

		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return ResultCode;
		}
	}

	public struct VerifyIdTokenCallbackInfo : ICallbackInfo
	{
		public Result ResultCode { get; set; }

		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return ResultCode;
		}
	}

	public struct VerifyUserAuthCallbackInfo : ICallbackInfo
	{
		public Result ResultCode { get; set; }

		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return ResultCode;
		}
	}
}
