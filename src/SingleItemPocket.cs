/*
 * Holds at most one ItemData, with Empty tracking occupancy alongside Item. Add replaces whatever
 * is held without checking, while CanReceive accepts only when the pocket is empty.
 * MoveAllToPocket hands any item that is not a cat to the player's pocket and, when all of the
 * item's coordinates are non-negative, clears its map cell. Clear goes through MoveAllToPocket,
 * whereas DeleteAllItems drops the item without handing it on.
 */
using Newtonsoft.Json;

//Pocket, that can store only one item.
public class SingleItemPocket : BasePocket
{
    public ItemData Item;
    public bool Empty = true;
    public override string ToJson(JsonSerializer serializer)
    {
        if (PrevSaveValid) return prevSave;
        SingleItemPocket pocket = this;

        System.IO.StringWriter storageJson = new System.IO.StringWriter();

        JsonTextWriter writer = new JsonTextWriter(storageJson);

        writer.WriteStartObject();

        writer.WritePropertyName("$type");
        writer.WriteValue("SingleItemPocket, Assembly-CSharp");

        // An empty pocket saves only $type.
        if (!pocket.Empty)
        {
            writer.WritePropertyName("Empty");
            writer.WriteValue(false);
            
            writer.WritePropertyName("Item");
            serializer.Serialize(writer, pocket.Item);
        }

        writer.WriteEndObject();
        
        prevSave = storageJson.ToString();
        PrevSaveValid = true;
        return prevSave;
    }
    public override bool IsEmpty()
    {
        return Empty;
    }

    /// <summary>
    /// Type, quality and count are ignored, and only occupancy matters.
    /// </summary>
    public override bool CanReceive(string itemType, int quality, int count, bool ignoreSource = false, bool manualSet = false, bool forceAdd = false)
    {
        return Empty;
    }
    
    public override ItemData PeekItem()
    {
        return Item;
    }

    public override bool Remove(ItemData item, bool invoke = true)
    {
        PrevSaveValid = false;
        
        Item = null;
        Empty = true;

        return true;
    }

    public void DeleteAllItems()
    {
        // The map cell is cleared only when all three coordinates are non-negative.
        if (Item != null && Item.Coord.z >= 0 && Item.Coord.x >= 0 && Item.Coord.y >= 0)
            Map.MapLayers[Item.Coord.z].Items[Item.Coord.x, Item.Coord.y] = null;

        PrevSaveValid = false;
        
        Item = null;
        Empty = true;

    }

    public override void Clear()
    {
        MoveAllToPocket();
        
        PrevSaveValid = false;
        
        Item = null;
        Empty = true;
    }

    public override void MoveAllToPocket()
    {
        PrevSaveValid = false;
        
        if (Item != null && !Item.IsCatData())
        {
            // Passes invokeUpdateEvent false and ignoreSource true. A cat item is not handed on,
            // but it is still cleared from this pocket below.
            ActiveComponent.Model.CurrentData.PlayerPocket.Add(Item, false, true);

        }

        if (Item != null && Item.Coord.z >= 0 && Item.Coord.x >= 0 && Item.Coord.y >= 0)
            Map.MapLayers[Item.Coord.z].Items[Item.Coord.x, Item.Coord.y] = null;
        
        Item = null;
        Empty = true;
    }
    
    /// <summary>
    /// A single item cannot be split, so the whole item goes to the player's pocket.
    /// </summary>
    public override void MoveHalfToPocket()
    {
        PrevSaveValid = false;
        
        if (Item != null)
            ActiveComponent.Model.CurrentData.PlayerPocket.Add(Item, false, true);

        Item = null;
        Empty = true;
    }

    /// <summary>
    /// Any item already held is overwritten, with no check of Empty.
    /// </summary>
    public override bool Add(ItemData item, bool invokeUpdateEvent = true, bool ignoreSource = false, bool manualSet = false, bool forceAdd = false)
    {
        PrevSaveValid = false;
        Item = item;
        Empty = false;
        return true;
    }
}
