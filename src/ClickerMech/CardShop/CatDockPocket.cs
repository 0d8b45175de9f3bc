/*
 * Holds a list of cats up to Size, mirrors the list length in TotalCount and caches its JSON until
 * the next change. Cats enter only through Add(ItemData), because both string-based CanReceive
 * overloads always refuse. Capacity is checked only by CanReceive(ItemData) and CanReceiveCats,
 * not by Add, so callers check before adding.
 */
using System;
using System.Collections.Generic;
using NumSharp;
using UnityEngine;

[Serializable]
[Newtonsoft.Json.JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class CatDockPocket : BasePocket
{
    public int Size;

    public override string ToJson(Newtonsoft.Json.JsonSerializer serializer)
    {
        // Returns the cached JSON until Clear, Add or Remove invalidates it.
        if(PrevSaveValid)
            return prevSave;
        CatDockPocket pocket = this;

        System.IO.StringWriter stringWriter = new System.IO.StringWriter();
        Newtonsoft.Json.JsonTextWriter jsonWriter = new Newtonsoft.Json.JsonTextWriter(stringWriter);
        jsonWriter.WriteStartObject();
        jsonWriter.WritePropertyName("$type");
        jsonWriter.WriteValue("CatDockPocket, Assembly-CSharp");
        // TotalCount is left out when zero; Size and the Cats list are always written.
        if(pocket.TotalCount > 0)
        {
            jsonWriter.WritePropertyName("TotalCount");
            jsonWriter.WriteValue(pocket.TotalCount);
        }
        
        jsonWriter.WritePropertyName("Size");
        jsonWriter.WriteValue(pocket.Size);
        jsonWriter.WritePropertyName("Cats");
        serializer.Serialize(jsonWriter, pocket.Cats);
        jsonWriter.WriteEndObject();
        prevSave = stringWriter.ToString();
        PrevSaveValid = true;
        return prevSave;
    }
    public override bool CanReceive(string itemType, int quality)
    {
        return false;
    }

    public override bool CanReceive(string itemType, int quality, int count, bool ignoreSource = false,
        bool manualSet = false, bool forceAdd = false)
    {
        return false;
    }

    public override void Clear()
    {
        PrevSaveValid = false;
        Cats.Clear();
        TotalCount = 0;
    }

    public override bool Add(ItemData item, bool invokeUpdateEvent = true, bool ignoreSource = false, bool manualSet = false, bool forceAdd = false)
    {
        // Non-cat items are rejected before the cache is touched, so a failed add keeps the cached
        // JSON valid.
        if (!item.IsCatData())
            return false;

        PrevSaveValid = false;
        Cats.Add(item as CatData);
        TotalCount = Cats.Count;

        return true;
    }

    public CatData PeekCat()
    {
        if (TotalCount == 0)
            return null;
        return Cats[0];
    }

    public override ItemData PeekItem()
    {
        if (TotalCount == 0)
            return null;
        return Cats[0];
    }

    public override bool Remove(ItemData item, bool invoke = true)
    {
        if (TotalCount == 0)
            return false;

        // The result only says whether the pocket held anything; TotalCount is re-read from the
        // list afterwards either way.
        PrevSaveValid = false;
        Cats.Remove(item as CatData);
        TotalCount = Cats.Count;

        return true;
    }

    public override bool CanReceive(ItemData item)
    {
        // One more cat fits only while TotalCount is below Size.
        if (!item.IsCatData())
            return false;
        return TotalCount < Size;
    }

    public bool CanReceiveCats(int cou)
    {
        // Example: Size 4 holding 3 cats accepts cou 1 (4 <= 4) but not cou 2 (5 > 4).
        return TotalCount + cou <= Size;
    }


    public List<CatData> Cats = new List<CatData>();
}
