/*
 * Members shared by managed callback info: a client data object and a nullable result code.
 */
namespace Epic.OnlineServices
{
	internal interface ICallbackInfo
	{
		object ClientData { get; }

		Result? GetResultCode();
	}
}
