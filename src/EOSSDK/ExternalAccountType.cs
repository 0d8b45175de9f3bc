/*
 * Explicit values 0 to 12 keep each member's number fixed even if members are reordered.
 */
namespace Epic.OnlineServices
{
	public enum ExternalAccountType
	{
		Epic = 0,
		Steam = 1,
		Psn = 2,
		Xbl = 3,
		Discord = 4,
		Gog = 5,
		Nintendo = 6,
		Uplay = 7,
		Openid = 8,
		Apple = 9,
		Google = 10,
		Oculus = 11,
		Itchio = 12
	}
}
