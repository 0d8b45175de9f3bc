// Stands in for the Epic Online Services SDK's Result code, which ICallbackInfo.GetResultCode returns (src/EOSSDK names no value; Success is the one every SDK call can report).
namespace Epic.OnlineServices
{
	public enum Result
	{
		Success = 0
	}
}
