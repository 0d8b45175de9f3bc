/*
 * Kinds of value an attribute can hold, each with an explicit integer code.
 */
namespace Epic.OnlineServices
{
	public enum AttributeType
	{
		Boolean = 0,

		Int64 = 1,

		Double = 2,

		String = 3,
	}
}
