/*
 * Routes each item held in the splitter's pocket to one of two exits: a cat item whose
 * ItemsCategory equals ItemCategory leaves by outputs[curCheckExit], and any other item leaves by
 * the other exit. CanReceive decides whether to accept an item and reserves its source, Tick picks
 * the exit, and EndTick sends the item, with the choice passed between them through CanSend and
 * SendId. InterractWithPoint lets a click beside an exit either cycle the category or swap the
 * exits. ToJson writes the state by hand and leaves out values that equal their defaults.
 */
using System.IO;
using System.Linq;
using Localization;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Json.NET uses the converter named here for this type instead of its default serialization.
/// </summary>
[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
class ItemMlSplitter : Splitter
{
    public string ItemCategory = "FOOD";
    /// <summary>
    /// Either 0 or 1: the index in outputs of the exit for matching items; the other exit is 1 -
    /// curCheckExit.
    /// </summary>
    public int curCheckExit;

    /// <summary>
    /// b must be an ItemMlSplitter, otherwise the as-cast yields null and reading its fields
    /// throws; clearing PrevSaveValid marks any cached save text as stale.
    /// </summary>
    public override void PasteConfig(Building b)
    {
        ItemMlSplitter ms = b as ItemMlSplitter;
        curCheckExit = ms.curCheckExit;
        ItemCategory = ms.ItemCategory;
        this.PrevSaveValid = false;
    }

    public override string GetTooltipName()
    {
        var itemName = $"{TextResources.GetString(Data.Id + "_NAME")}: {TextResources.GetString("ITEM_CATEGORY_" + ItemCategory)}";
        return Blueprint ? Logic.ColorTransform("BLUEPRINT_COLOR", TextResources.GetString("BLUEPRINT") + " - ") + itemName : itemName;
    }
    /// <summary>
    /// The $type entry names the concrete class so a Json.NET reader with type-name handling can
    /// rebuild this subclass; Angle 0, false flags, an empty pocket, curCheckExit 0 and category
    /// FOOD are not written.
    /// </summary>
    public override string ToJson(JsonSerializer serializer)
    {
        ItemMlSplitter tc = this;

        StringWriter sw = new StringWriter();
        JsonTextWriter writer = new JsonTextWriter(sw);
        writer.WriteStartObject();
        writer.WritePropertyName("$type");
        writer.WriteValue("ItemMlSplitter, Assembly-CSharp");
        if (tc.Blueprint) { writer.WritePropertyName("Blueprint"); writer.WriteValue(true); }
        writer.WritePropertyName("BData");
        serializer.Serialize(writer, tc.BData);
        writer.WritePropertyName("Coordinate");
        serializer.Serialize(writer, tc.Coordinate);
        if (tc.Angle > 0) { writer.WritePropertyName("Angle"); writer.WriteValue(tc.Angle); }
        if (tc.Locked) { writer.WritePropertyName("Locked"); writer.WriteValue(true); }
        if (tc.LockedInEditor) { writer.WritePropertyName("LockedInEditor"); writer.WriteValue(true); }
        writer.WritePropertyName("tiles");
        writer.WriteStartArray();
        foreach (var item in tc.tiles)
        {
            serializer.Serialize(writer, item);
        }
        writer.WriteEndArray();
        writer.WritePropertyName("outputs");
        writer.WriteStartArray();
        foreach (var item in tc.outputs)
        {
            serializer.Serialize(writer, item);
        }
        writer.WriteEndArray();
        if (!tc.TPocket.Empty) { writer.WritePropertyName("TPocket"); serializer.Serialize(writer, tc.TPocket); }
        if (tc.curCheckExit != 0) { writer.WritePropertyName("curCheckExit"); writer.WriteValue(tc.curCheckExit); }
        if (tc.ItemCategory != "FOOD") { writer.WritePropertyName("ItemCategory"); writer.WriteValue(tc.ItemCategory); }
        writer.WriteEndObject();
        return sw.ToString();
    }

    public override bool IsSimpleSplitter { get { return false; } }

    /// <summary>
    /// An empty pocket accepts and reserves the source. A full pocket accepts only outside
    /// StartTick, only from a tile that is not an exit, and only when the held item can move on to
    /// its exit now, so items pass straight through.
    /// </summary>
    public override bool CanReceive(ItemData itemData, Vector3Int from, Vector3Int to, int count = 1)
    {
        if (StopedBecouseOfPriority)
        {
            return false;
        }
        if (!WillReceiveEmpty && WillReceive != from)
        {
            return false;
        }
        if (TPocket.Empty)
        {
            WillReceive = from;
            WillReceiveEmpty = false;
            return true;
        }
        if (ActiveComponent.Model.CurTickState == TickState.StartTick)
        {
            return false;
        }
        Item = TPocket.Item;
        if (Item != null)
        {
            foreach (var o in outputs)
            {
                // An item offered from an exit tile is refused.
                if (from == o)
                {
                    CanSend = false;
                    return false;
                }
            }
            CanSend = false;
            // Example: with curCheckExit 0 and ItemCategory FOOD, a FOOD cat item gets exit 0,
            // while a non-cat item or one of another category gets exit 1.
            var validExit = curCheckExit;
            if (!Item.IsCatData())
            {
                validExit = 1 - curCheckExit;
            }
            else if ((Item as CatData).ItemsCategory != ItemCategory)
            {
                validExit = 1 - curCheckExit;
            }
            CanSend = CanSend || CanSendItem(outputs[validExit], Item);
            if (CanSend)
            {
                SendId = validExit;
                WillReceive = from;
                WillReceiveEmpty = false;
                foreach (var o in outputs)
                {
                    if (WillReceive == o)
                    {
                        CanSend = false;
                        return false;
                    }
                }

            }
        }
        return CanSend;
    }

    /// <summary>
    /// Each output is shifted one tile in a direction set by Angle 0 to 3; other angle values leave
    /// it unshifted. Clicking the shifted tile of the matching exit cycles the category, and
    /// clicking that of the other exit swaps the exits.
    /// </summary>
    public void InterractWithPoint(Vector3Int point, bool inverseLogic = false)
    {
        for (int i = 0; i < outputs.Length; i++)
        {
            var o = outputs[i];
            switch (Angle)
            {
                case 0: o.x -= 1; break;
                case 1: o.y += 1; break;
                case 2: o.x += 1; break;
                case 3: o.y -= 1; break;
            }
            if (point == o)
            {
                if (i == curCheckExit)
                    NextCategory(inverseLogic);
                else
                    ChangeValidOutput();
            }
        }
    }

    private void ChangeValidOutput()
    {
        curCheckExit = 1 - curCheckExit;
    }

    private void NextCategory(bool inverseLogic = false)
    {
        // Walks ItemCategories in list order and wraps at both ends; adding Count - 1 steps back
        // one without going negative. With 5 categories, index 4 forward gives 5 % 5 = 0 and index
        // 0 backward gives 4 % 5 = 4. An unknown category has index -1, so a forward step lands on
        // 0.
        var it = ActiveComponent.StaticData.ItemCategories.FindIndex(item => item.Id == ItemCategory);
        it += inverseLogic ? ActiveComponent.StaticData.ItemCategories.Count - 1 : 1;
        it %= ActiveComponent.StaticData.ItemCategories.Count;
        ItemCategory = ActiveComponent.StaticData.ItemCategories[it].Id;
    }

    public override bool SendItem(Vector3Int o, ItemData item)
    {
        return base.SendItem(o, item);
    }

    /// <summary>
    /// Only recomputes CanSend and SendId from the pocket, using the same exit rule as CanReceive;
    /// the item moves in EndTick.
    /// </summary>
    public override void Tick()
    {
        CanSend = false;
        Item = TPocket.Item;
        if (Item != null)
        {
            CanSend = false;
            var validExit = curCheckExit;
            if (!Item.IsCatData())
            {
                validExit = 1 - curCheckExit;
            }
            else if ((Item as CatData).ItemsCategory != ItemCategory)
            {
                validExit = 1 - curCheckExit;
            }
            CanSend = CanSend || CanSendItem(outputs[validExit], Item);
            if (CanSend)
            {
                SendId = validExit;
            }
        }
    }

    /// <summary>
    /// Returns at once if endTicked is already set. Otherwise it sends the held item through the
    /// exit stored in SendId and clears CanSend so the same item is not sent twice.
    /// </summary>
    public override void EndTick()
    {
        if (endTicked)
        {
            return;
        }
        RemovedWithManipulator = false;
        ActiveComponent.Model.CurTransporterRecursionDepth++;
        endTicked = true;
        if (CanSend)
        {
            Item = TPocket.Item;
            if (Item != null)
            {
                SendItem(outputs[SendId], Item);
                Item = null;
                CanSend = false;
            }
        }
    }
}
