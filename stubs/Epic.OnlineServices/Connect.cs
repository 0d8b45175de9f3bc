// Stands in for the Epic Online Services SDK's Connect callback-info types, which the delegates in src/EOSSDK/Connect take: a result code (for operations) and the caller's ClientData.
namespace Epic.OnlineServices.Connect
{
	// A notification: it carries no result code.
	public struct AuthExpirationCallbackInfo : ICallbackInfo
	{
		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return null;
		}
	}

	public struct CreateDeviceIdCallbackInfo : ICallbackInfo
	{
		public Result ResultCode { get; set; }

		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return ResultCode;
		}
	}

	public struct CreateUserCallbackInfo : ICallbackInfo
	{
		public Result ResultCode { get; set; }

		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return ResultCode;
		}
	}

	public struct DeleteDeviceIdCallbackInfo : ICallbackInfo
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
	/// The SDK's Connect LoginCallbackInfo also carries LocalUserId and, when no product user
	/// exists yet, a ContinuanceToken for CreateUser; this stub has neither.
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

	public struct QueryExternalAccountMappingsCallbackInfo : ICallbackInfo
	{
		public Result ResultCode { get; set; }

		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return ResultCode;
		}
	}

	public struct QueryProductUserIdMappingsCallbackInfo : ICallbackInfo
	{
		public Result ResultCode { get; set; }

		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return ResultCode;
		}
	}

	public struct TransferDeviceIdAccountCallbackInfo : ICallbackInfo
	{
		public Result ResultCode { get; set; }

		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return ResultCode;
		}
	}

	public struct UnlinkAccountCallbackInfo : ICallbackInfo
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
}
