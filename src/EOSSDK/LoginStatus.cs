/*
 * Login states, numbered in declaration order: NotLoggedIn 0, UsingLocalProfile 1, LoggedIn 2.
 */
namespace Epic.OnlineServices
{
	public enum LoginStatus
	{
		NotLoggedIn,
		UsingLocalProfile,
		LoggedIn
	}
}
