/*
 * Item kinds, numbered in declaration order: Durable 0, Consumable 1, Other 2.
 */
namespace Epic.OnlineServices.Ecom
{
	public enum EcomItemType
	{
		Durable,
		Consumable,
		Other
	}
}
