/*
 * Permission states, numbered in declaration order: Granted 0, Rejected 1, Pending 2.
 */
namespace Epic.OnlineServices.KWS
{
	public enum KWSPermissionStatus
	{
		Granted,
		Rejected,
		Pending
	}
}
