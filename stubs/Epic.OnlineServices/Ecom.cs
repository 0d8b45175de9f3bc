// Stands in for the Epic Online Services SDK's Ecom callback-info types, which the delegates in src/EOSSDK/Ecom take: a result code (for operations) and the caller's ClientData.
namespace Epic.OnlineServices.Ecom
{
	/// <summary>
	/// The SDK's CheckoutCallbackInfo also returns the purchase's TransactionId, which this stub
	/// lacks.
	/// </summary>
	public struct CheckoutCallbackInfo : ICallbackInfo
	{
		public Result ResultCode { get; set; }

		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return ResultCode;
		}
	}

	public struct QueryEntitlementsCallbackInfo : ICallbackInfo
	{
		public Result ResultCode { get; set; }

		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return ResultCode;
		}
	}

	public struct QueryOffersCallbackInfo : ICallbackInfo
	{
		public Result ResultCode { get; set; }

		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return ResultCode;
		}
	}

	public struct QueryOwnershipCallbackInfo : ICallbackInfo
	{
		public Result ResultCode { get; set; }

		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return ResultCode;
		}
	}

	public struct QueryOwnershipTokenCallbackInfo : ICallbackInfo
	{
		public Result ResultCode { get; set; }

		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return ResultCode;
		}
	}

	public struct RedeemEntitlementsCallbackInfo : ICallbackInfo
	{
		public Result ResultCode { get; set; }

		public object ClientData { get; set; }

		public Result? GetResultCode()
		{
			return ResultCode;
		}
	}
}
