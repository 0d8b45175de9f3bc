/*
 * Sorts items held in the splitter's pocket by exact item id: an item whose Id equals FinalItem
 * leaves by outputs[curCheckExit], and any other item leaves by the other exit. CanReceive accepts
 * an item and reserves its source, Tick picks the exit, and EndTick sends the item, with the
 * choice passed between them through CanSend and SendId. Clicks near the exits go through
 * InterractWithPoint to step the item, step the category or swap the exits. The items offered come
 * from the current data's observed cat requests, and LastObservedInCategory keeps the last pick
 * for each category, so switching back to a category restores it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Localization;
using Newtonsoft.Json;
using UnityEngine;

class ItemSplitter : Splitter
{
    /// <summary>
    /// Category that FinalItem is chosen from and that the tooltip shows; routing compares only
    /// against FinalItem.
    /// </summary>
    public string ItemCategory = "MATERIALS";
    public string FinalItem = "METAL";
    /// <summary>
    /// Either 0 or 1: the index of the exit for FinalItem; the other exit is 1 - curCheckExit.
    /// </summary>
    public int curCheckExit;

    /// <summary>
    /// Holds one slot per entry of StaticData.ItemCategories, in the same order, each storing the
    /// index into that category's visible item list that NextItem last chose.
    /// </summary>
    public List<int> LastObservedInCategory = new List<int>();
    /// <summary>
    /// Adds one zero per category so that indexing by category position works from the start; this
    /// replaces the list made by the field initializer.
    /// </summary>
    public ItemSplitter()
    {
        LastObservedInCategory = new List<int>();
        for (int i = 0; i < ActiveComponent.StaticData.ItemCategories.Count; i++)
        {
            LastObservedInCategory.Add(0);
        }
    }

    public override string GetTooltipName()
    {
        var itemName = $"{TextResources.GetString(Data.Id + "_NAME")}: {TextResources.GetString("ITEM_CATEGORY_" + ItemCategory)} ({TextResources.GetString(FinalItem + "_NAME")})";
        return Blueprint ? Logic.ColorTransform("BLUEPRINT_COLOR", TextResources.GetString("BLUEPRINT") + " - ") + itemName : itemName;
    }

    /// <summary>
    /// Copies the exit, category and item from another ItemSplitter; LastObservedInCategory is not
    /// copied.
    /// </summary>
    public override void PasteConfig(Building b)
    {
        ItemSplitter s = b as ItemSplitter;
        curCheckExit = s.curCheckExit;
        ItemCategory = s.ItemCategory;
        FinalItem = s.FinalItem;
        this.PrevSaveValid = false;
    }

    /// <summary>
    /// Angle 0, false flags, an empty pocket, exit 0, category MATERIALS and item METAL are left
    /// out, while LastObservedInCategory is always written as an array.
    /// </summary>
    public override string ToJson(JsonSerializer serializer)
    {
        ItemSplitter tc = this;

        StringWriter sw = new StringWriter();
        JsonTextWriter writer = new JsonTextWriter(sw);
        writer.WriteStartObject();
        writer.WritePropertyName("$type");
        writer.WriteValue("ItemSplitter, Assembly-CSharp");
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
        writer.WritePropertyName("LastObservedInCategory");
        writer.WriteStartArray();
        foreach (var item in tc.LastObservedInCategory)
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
        if (!TPocket.Empty) { writer.WritePropertyName("TPocket"); serializer.Serialize(writer, tc.TPocket); }
        if (curCheckExit != 0) { writer.WritePropertyName("curCheckExit"); writer.WriteValue(tc.curCheckExit); }
        if (ItemCategory != "MATERIALS") { writer.WritePropertyName("ItemCategory"); writer.WriteValue(tc.ItemCategory); }
        if (FinalItem != "METAL") { writer.WritePropertyName("FinalItem"); writer.WriteValue(tc.FinalItem); }
        writer.WriteEndObject();
        return sw.ToString();
    }

    public override bool IsSimpleSplitter { get { return false; } }

    /// <summary>
    /// An empty pocket accepts and reserves the source. A full pocket accepts only outside
    /// StartTick, only from a tile that is not an exit, and only when the held item can continue to
    /// its exit this tick.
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
                if (from == o)
                {
                    CanSend = false;
                    return false;
                }
            }
            CanSend = false;
            // Example: with FinalItem METAL and curCheckExit 1, a METAL item goes to outputs[1]
            // and anything else goes to outputs[0].
            var validExit = curCheckExit;
            if (Item.Id != FinalItem)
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
    /// p is the one-tile step set by Angle 0 to 3 and stays zero for other angles, so o + p is the
    /// tile next to an exit. A click there cycles the item for the FinalItem exit and swaps the
    /// exits for the other one. The method returns after the first action.
    /// </summary>
    public void InterractWithPoint(Vector3Int point, bool inverseLogic = false)
    {
        for (int i = 0; i < outputs.Length; i++)
        {
            var o = outputs[i];
            var p = Vector3Int.zero;
            switch (Angle)
            {
                case 0: p.x -= 1; break;
                case 1: p.y += 1; break;
                case 2: p.x += 1; break;
                case 3: p.y -= 1; break;
            }
            o += p;
            if (point == o)
            {
                if (i == curCheckExit)
                {
                    NextItem(inverseLogic);
                    return;
                }
                else if (i == 1 - curCheckExit)
                {
                    ChangeValidOutput();
                    return;
                }
            }
            else
            {
                // o already includes p at this point, so o + p is two steps from the exit. Example
                // at Angle 0 with the FinalItem exit at (5,0,0): clicking (4,0,0) cycles the item
                // and clicking (3,0,0) cycles the category.
                if (i == curCheckExit && o + p == point)
                {
                    NextCategory(inverseLogic);
                    return;
                }
            }
        }
    }

    private void ChangeValidOutput()
    {
        curCheckExit = 1 - curCheckExit;
    }

    /// <summary>
    /// Steps to the next or previous category with wraparound, so forward from the last reaches the
    /// first, then picks FinalItem for the new category.
    /// </summary>
    private void NextCategory(bool inverseLogic = false)
    {
        var it = ActiveComponent.StaticData.ItemCategories.FindIndex(item => item.Id == ItemCategory);
        it += inverseLogic ? ActiveComponent.StaticData.ItemCategories.Count - 1 : 1;
        it %= ActiveComponent.StaticData.ItemCategories.Count;
        ItemCategory = ActiveComponent.StaticData.ItemCategories[it].Id;
        var currentUnlockedVisibleItems = GetCurrentlyUnlockedVisibleItemsInCategory(ItemCategory);
        // Finds the new category's position again to read its saved index from
        // LastObservedInCategory.
        it = ActiveComponent.StaticData.ItemCategories.FindIndex(item => item.Id == ItemCategory);
        var cur = LastObservedInCategory[it];
        // When no item of the category has been observed, FinalItem falls back to the first id in
        // the category's semicolon-separated Items string.
        if (currentUnlockedVisibleItems.Count == 0)
        {
            FinalItem = ActiveComponent.StaticData.ItemCategories[it].Items.Split(';')[0];
            return;
        }
        FinalItem = currentUnlockedVisibleItems[cur];
    }

    /// <summary>
    /// Collects ids in first-seen order without duplicates, from tier requests, then mass requests,
    /// then upsale requests. An id is kept when it occurs in the category's Items string, and
    /// string Contains is a substring test.
    /// </summary>
    List<string> GetCurrentlyUnlockedVisibleItemsInCategory(string category)
    {
        var list = new List<string>();
        var itemCategory = ActiveComponent.StaticData.ItemCategories.Find(c => c.Id == category);
        foreach (var t in ActiveComponent.Model.CurrentData.ObservedCatsAndRequestsByTier)
        {
            foreach (var kvPair in t.Value)
            {
                if (!list.Contains(kvPair.Second) && itemCategory.Items.Contains(kvPair.Second))
                    list.Add(kvPair.Second);
            }
        }
        foreach (var massRequest in ActiveComponent.Model.CurrentData.ObservedCatsMassRequests)
        {
            foreach (var item in massRequest.Value)
            {
                if (!list.Contains(item) && itemCategory.Items.Contains(item))
                    list.Add(item);
            }
        }
        foreach (var upsaleRequest in ActiveComponent.Model.CurrentData.ObservedCatsUpsaleRequests)
        {
            foreach (var item in upsaleRequest.Value)
            {
                if (!list.Contains(item) && itemCategory.Items.Contains(item))
                    list.Add(item);
            }
        }

        return list;
    }

    /// <summary>
    /// Cycles FinalItem through the visible items and stores the new index for NextCategory. Adding
    /// Count before the modulo keeps a backward step from 0 non-negative: with 3 items, 0 backward
    /// gives (-1 + 3) % 3 = 2, and 2 forward gives 6 % 3 = 0. A FinalItem missing from the list has
    /// index -1, so a forward step picks the first item.
    /// </summary>
    private void NextItem(bool inverseLogic = false)
    {
        var currentUnlockedVisibleItems = GetCurrentlyUnlockedVisibleItemsInCategory(ItemCategory);
        // When nothing is visible in the category, FinalItem is left unchanged.
        if (currentUnlockedVisibleItems.Count == 0)
        {
            return;
        }
        var it = currentUnlockedVisibleItems.FindIndex(name => name == FinalItem);
        it += inverseLogic ? -1 : 1;
        it += currentUnlockedVisibleItems.Count;
        it %= currentUnlockedVisibleItems.Count;
        LastObservedInCategory[ActiveComponent.StaticData.ItemCategories.FindIndex(item => item.Id == ItemCategory)] = it;
        FinalItem = currentUnlockedVisibleItems[it];
    }

    public override bool SendItem(Vector3Int o, ItemData item)
    {
        return base.SendItem(o, item);
    }

    /// <summary>
    /// When the previous tick ended with no item, Time is reset before the pocket is read again;
    /// CanSend and SendId are then recomputed with the same id rule as CanReceive.
    /// </summary>
    public override void Tick()
    {
        CanSend = false;
        if (Item == null)
        {
            this.Time = 0;
        }
        Item = TPocket.Item;
        if (Item != null)
        {
            CanSend = false;
            var validExit = curCheckExit;
            if (Item.Id != FinalItem)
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
    /// exit in SendId and clears CanSend so the same item is not sent twice.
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
