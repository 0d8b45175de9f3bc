/// <summary>
/// Holds one objective's settings as plain public fields with no behaviour: ids to research, craft,
/// build, destroy, sell or carry, an item count, message and tooltip text, two icon paths, a page
/// number, an auto-message flag and a money amount. Every string starts empty except IconPath and
/// FastIconPath, which start null.
/// </summary>
public class ObjectiveData
{
	public string Id = string.Empty;

	public string ResearchId = string.Empty;

	public string CraftBuildingId = string.Empty;

	public string BuildBuildingId = string.Empty;

	public string DestroyId = string.Empty;

	public int BackpackItemCount;

	public string TooltipKey = string.Empty;

	public string ItemCrafted = string.Empty;

	public string ItemSold = string.Empty;

	public string BackpackItem = string.Empty;

	public string MessageEnd = string.Empty;

	public string MessageStart = string.Empty;

	public string MessageHeader = string.Empty;

	public string Text = string.Empty;

	public string IconPath;

	public string FastStartText = string.Empty;

	public string FastIconPath;

	public int PageNumber;

	public bool AutoMessage;

	public int Money;
}
