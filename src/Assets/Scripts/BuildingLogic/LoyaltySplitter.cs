/*
 * Routes each item held in the splitter's transport pocket to one of two outputs. Legendary cats,
 * and cats whose loyalty level reaches the Loyalty threshold, go to the output at index
 * curCheckExit; non-cat items and less loyal cats go to the other output. CanReceive and Tick both
 * make this choice and record it in SendId when the chosen output can take the item, and
 * CanReceive also reserves the splitter for one source through WillReceive. Clicks beside an
 * output go through InterractWithPoint, which either cycles Loyalty or swaps the checked output.
 * ToJson writes a compact JSON record and caches it in prevSave until a change clears
 * PrevSaveValid.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;
using Object = UnityEngine.Object;

[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class LoyaltySplitter : Splitter
{
    /// <summary>
    /// Loyalty threshold, kept in the range 1 to 4 by NextLoyalty; a non-legendary cat passes when
    /// its LoyaltyLevel is at least this value.
    /// </summary>
    public int Loyalty = 1;
    /// <summary>
    /// Index, 0 or 1, of the output that gets cats passing the check; the other output is always 1
    /// - curCheckExit, so outputs needs at least two entries.
    /// </summary>
    public int curCheckExit = 0;

    public override string GetTooltipName()
    {
        // The trailing "+" reads as "this level or higher"; for example, Loyalty 3 shows "...:
        // 3+".
        string name = Localization.TextResources.GetString(Data.Id + "_NAME") + ": " + Loyalty + "+";
        if (Blueprint)
        {
            return Logic.ColorTransform("BLUEPRINT_COLOR", Localization.TextResources.GetString("BLUEPRINT") + " - ") + name;
        }
        return name;
    }

    public override void PasteConfig(Building b)
    {
        var s = b as LoyaltySplitter;
        curCheckExit = s.curCheckExit;
        Loyalty = s.Loyalty;
        // The copied settings change what ToJson writes, so the cached save string is invalidated.
        PrevSaveValid = false;
    }

    public override string ToJson(Newtonsoft.Json.JsonSerializer serializer)
    {
        // The cached string is returned as is, so every change to a saved field must clear
        // PrevSaveValid first.
        if (PrevSaveValid)
        {
            return prevSave;
        }
        LoyaltySplitter s = this;
        var stringWriter = new StringWriter();
        using var jsonWriter = new JsonTextWriter(stringWriter);
        jsonWriter.WriteStartObject();
        jsonWriter.WritePropertyName("$type");
        // Fields that hold their defaults (Angle 0, no flags, empty pocket, curCheckExit 0,
        // Loyalty 1) are left out to keep the record short.
        jsonWriter.WriteValue("LoyaltySplitter, Assembly-CSharp");
        if (s.Blueprint)
        {
            jsonWriter.WritePropertyName("Blueprint");
            jsonWriter.WriteValue(true);
        }
        jsonWriter.WritePropertyName("BData");
        serializer.Serialize(jsonWriter, s.BData);
        jsonWriter.WritePropertyName("Coordinate");
        serializer.Serialize(jsonWriter, s.Coordinate);
        if (s.Angle > 0)
        {
            jsonWriter.WritePropertyName("Angle");
            jsonWriter.WriteValue(s.Angle);
        }
        if (s.Locked)
        {
            jsonWriter.WritePropertyName("Locked");
            jsonWriter.WriteValue(true);
        }
        if (s.LockedInEditor)
        {
            jsonWriter.WritePropertyName("LockedInEditor");
            jsonWriter.WriteValue(true);
        }
        jsonWriter.WritePropertyName("tiles");
        jsonWriter.WriteStartArray();
        foreach (Vector3Int vect in s.tiles)
        {
            serializer.Serialize(jsonWriter, vect);
        }
        jsonWriter.WriteEndArray();
        jsonWriter.WritePropertyName("outputs");
        jsonWriter.WriteStartArray();
        foreach (Vector3Int vect in s.outputs)
        {
            serializer.Serialize(jsonWriter, vect);
        }
        jsonWriter.WriteEndArray();
        if (!s.TPocket.Empty)
        {
            jsonWriter.WritePropertyName("TPocket");
            serializer.Serialize(jsonWriter, s.TPocket);
        }
        if (curCheckExit != 0)
        {
            jsonWriter.WritePropertyName("curCheckExit");
            jsonWriter.WriteValue(s.curCheckExit);
        }
        if (s.Loyalty > 1)
        {
            jsonWriter.WritePropertyName("Loyalty");
            jsonWriter.WriteValue(s.Loyalty);
        }
        jsonWriter.WriteEndObject();
        prevSave = stringWriter.ToString();
        PrevSaveValid = true;
        return prevSave;
    }

    public override bool IsSimpleSplitter => false;

    public override bool CanReceive(ItemData itemData, Vector3Int from, Vector3Int to, int count = 1)
    {
        if (StopedBecouseOfPriority)
        {
            return false;
        }
        // Once a source is recorded in WillReceive, other sources are refused until
        // WillReceiveEmpty is set again.
        if (!WillReceiveEmpty && WillReceive != from)
        {
            return false;
        }
        // An empty pocket accepts any item and reserves the splitter for this source.
        if (TPocket.Empty)
        {
            WillReceive = from;
            WillReceiveEmpty = false;
            return true;
        }
        // While an item is already held, nothing more is accepted during the StartTick phase.
        if (ActiveComponent.Model.CurTickState == TickState.StartTick)
        {
            return false;
        }
        Item = TPocket.Item;
        if (Item != null)
        {
            // Items are never accepted from a tile the splitter outputs to.
            foreach (var o in outputs)
            {
                if (from == o)
                {
                    CanSend = false;
                    return false;
                }
            }
            CanSend = false;
            // For example, with curCheckExit 0 and Loyalty 3, a level-3 cat or a legendary cat
            // goes to outputs[0], while a level-2 cat or a non-cat item goes to outputs[1].
            int t = curCheckExit;
            if (!Item.IsCatData())
            {
                t = 1 - curCheckExit;
            }
            else
            {
                var curCat = Item as CatData;
                if (!curCat.Legendary)
                {
                    if (curCat.LoyaltyLevel < Loyalty)
                    {
                        t = 1 - curCheckExit;
                    }
                }
            }
            CanSend |= CanSendItem(outputs[t], Item);
            if (CanSend)
            {
                SendId = t;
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
        else
        {
            Debug.LogError("WTF");
        }
        return CanSend;
    }

    public void InterractWithPoint(Vector3Int point, bool inverseLogic = false)
    {
        PrevSaveValid = false;
        for (int i = 0; i < outputs.Length; i++)
        {
            Vector3Int o = outputs[i];
            // Each output tile is shifted one step according to Angle before it is compared with
            // the clicked point; for example, at Angle 0 an output at (5,3) matches a click at
            // (4,3).
            switch (Angle)
            {
                case 0:
                    o.x -= 1;
                    break;
                case 1:
                    o.y += 1;
                    break;
                case 2:
                    o.x += 1;
                    break;
                case 3:
                    o.y -= 1;
                    break;
            }
            if (point == o)
            {
                // Clicking beside the checked output cycles the threshold, and clicking beside the
                // other output makes that one the checked output.
                if (i == curCheckExit)
                {
                    NextLoyalty(inverseLogic);
                }
                else
                {
                    ChangeValidOutput();
                }
            }
        }
    }

    void ChangeValidOutput()
    {
        // The editor lock blocks swapping in every mode, while NextLoyalty still allows changes
        // inside the editor.
        if (LockedInEditor)
        {
            return;
        }
        // Toggles 0 and 1. The save cache was already cleared by InterractWithPoint.
        curCheckExit = 1 - curCheckExit;
    }

    void NextLoyalty(bool inverseLogic = false)
    {
        if (LockedInEditor && !ActiveComponent.Model.IsEditor)
        {
            return;
        }
        PrevSaveValid = false;
        // Wraps within 1 to 4. Going forward from 4 gives (3+1+4)%4+1 = 1, and going back from 1
        // gives (0-1+4)%4+1 = 4. Adding steps keeps the operand of % non-negative.
        int steps = 4;
        int curId = Loyalty - 1;
        curId += (inverseLogic ? -1 : 1) + steps;
        curId %= steps;
        curId++;
        Loyalty = curId;
    }

    public override bool SendItem(Vector3Int o, ItemData item)
    {
        return base.SendItem(o, item);
    }

    public override void Tick()
    {
        // Repeats the output choice made in CanReceive without reserving a source; SendId changes
        // only when the chosen output can take the item.
        CanSend = false;
        if (Item == null)
        {
            Time = 0;
        }
        Item = TPocket.Item;
        if (Item != null)
        {
            CanSend = false;
            int t = curCheckExit;
            if (!Item.IsCatData())
            {
                t = 1 - curCheckExit;
            }
            else if (!(Item as CatData).Legendary && (Item as CatData).LoyaltyLevel < Loyalty)
            {
                t = 1 - curCheckExit;
            }
            CanSend |= CanSendItem(outputs[t], Item);
            if (CanSend)
            {
                SendId = t;
            }
        }
    }
}
