/*
 * Contract for assigning values into an instance from a source passed as an untyped object.
 */
namespace Epic.OnlineServices
{
	public interface ISettable
	{
		void Set(object other);
	}
}
