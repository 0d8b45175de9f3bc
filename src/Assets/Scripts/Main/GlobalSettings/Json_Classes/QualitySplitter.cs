/*
 * Routes the item held in a splitter's pocket to one of two outputs: cat items and items below the
 * Quality threshold go to the exit opposite curCheckExit, and all others go to curCheckExit.
 * CanReceive reserves the splitter for one input side through WillReceive and picks the exit. Tick
 * recomputes the exit and SendId each tick without touching that reservation. Clicks reach
 * InterractWithPoint, which flips the checked exit or cycles the threshold, and these changes
 * clear PrevSaveValid so ToJson rebuilds its cached string.
 */
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class QualitySplitter : Splitter
{
    /// <summary>
    /// Output index for items that meet the threshold; it is only ever flipped by 1 - curCheckExit,
    /// so it stays 0 or 1.
    /// </summary>
    public int curCheckExit = 0;
    /// <summary>
    /// Threshold that NextQuality cycles between 1 and 2.
    /// </summary>
    public int Quality = 1;
    public override void PasteConfig(Building b)
    {
        QualitySplitter coolSplitter = b as QualitySplitter;

        curCheckExit = coolSplitter.curCheckExit;
        Quality = coolSplitter.Quality;
        PrevSaveValid = false;
    }

    /// <summary>
    /// Localized building name plus a suffix key chosen by the threshold, with a colored blueprint
    /// label in front when Blueprint is set.
    /// </summary>
    public override string GetTooltipName()
    {
        string res = "";
        if(Quality == 2)
            res = Localization.TextResources.GetString(Data.Id + "_NAME") + Localization.TextResources.GetString("QUALITY_3");
        else
            res = Localization.TextResources.GetString(Data.Id + "_NAME") + Localization.TextResources.GetString("QUALITY_2_OR_MORE");
        if (!Blueprint)
            return res;
        else
        {
            string res1 = Logic.ColorTransform("BLUEPRINT_COLOR", Localization.TextResources.GetString("BLUEPRINT") + " - ");
            return res1 + res;
        }
    }
    /// <summary>
    /// Returns prevSave while PrevSaveValid holds. Fields at their default (Angle 0, curCheckExit
    /// 0, Quality 1, empty TPocket, false flags) are left out, while BData, Coordinate, tiles and
    /// outputs are always written.
    /// </summary>
    public override string ToJson(Newtonsoft.Json.JsonSerializer serializer)
    {
        if (PrevSaveValid)
            return prevSave;

        var instance = this;

        StringWriter textWriter = new StringWriter();

        using (JsonTextWriter writer = new JsonTextWriter(textWriter))
        {

            writer.WriteStartObject();
            writer.WritePropertyName("$type");
            writer.WriteValue("QualitySplitter, Assembly-CSharp");

            if (instance.Blueprint == true)
            {
                writer.WritePropertyName("Blueprint");
                writer.WriteValue(true);
            }
            writer.WritePropertyName("BData");
            serializer.Serialize(writer, instance.BData);
            writer.WritePropertyName("Coordinate");
            serializer.Serialize(writer, Coordinate);
            if (instance.Angle > 0)
            {
                writer.WritePropertyName("Angle");
                writer.WriteValue(instance.Angle);
            }
            if (instance.Locked == true)
            {
                writer.WritePropertyName("Locked");
                writer.WriteValue(true);
            }
            if (instance.LockedInEditor == true)
            {
                writer.WritePropertyName("LockedInEditor");
                writer.WriteValue(true);
            }
            writer.WritePropertyName("tiles");
            writer.WriteStartArray();
            foreach (var tile in instance.tiles)
            {
                serializer.Serialize(writer, tile);
            }
            writer.WriteEndArray();
            writer.WritePropertyName("outputs");
            writer.WriteStartArray();
            foreach (var output in instance.outputs)
            {
                serializer.Serialize(writer, output);
            }
            writer.WriteEndArray();
            if(!TPocket.Empty)
            {
                writer.WritePropertyName("TPocket");
                serializer.Serialize(writer, TPocket);
            }
            if (instance.curCheckExit != 0)
            {
                writer.WritePropertyName("curCheckExit");
                writer.WriteValue(instance.curCheckExit);
            }
            if (instance.Quality > 1)
            {
                writer.WritePropertyName("Quality");
                writer.WriteValue(instance.Quality);
            }
            writer.WriteEndObject();
        }

        prevSave = textWriter.ToString();
        PrevSaveValid = true;
        return prevSave;
    }

    public override bool IsSimpleSplitter { get => false; }

    /// <summary>
    /// Refuses input from any side other than the one reserved in WillReceive. An empty pocket
    /// reserves the side and accepts at once. With an item held, it refuses during the start tick
    /// and refuses input from output cells; otherwise it accepts only when the chosen exit can take
    /// the held item, and it records that exit in SendId.
    /// </summary>
    public override bool CanReceive(ItemData itemData, Vector3Int from, Vector3Int to, int count = 1)
    {
        if (StopedBecouseOfPriority)
            return false;
        if (!WillReceiveEmpty && WillReceive != from)
            return false;
        if (TPocket.Empty)
        {
            WillReceive = from;
            WillReceiveEmpty = false;
            return true;
        }

        if (ActiveComponent.Model.CurTickState == TickState.StartTick) return false;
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
            // Example: with curCheckExit 0 and Quality 2, an item of quality 1 is below the
            // threshold, so out_index becomes 1 - 0 = 1, while an item of quality 2 keeps index 0.
            int out_index = curCheckExit;
            if (Item.IsCatData())
                out_index = 1 - curCheckExit;
            else if (Item.Quality < Quality)
                out_index = 1 - curCheckExit;
            CanSend = CanSend || CanSendItem(outputs[out_index], Item);
            if(CanSend)
            {
                SendId = out_index;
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
            Debug.LogError("WTF");

        return CanSend;
    }
    /// <summary>
    /// Each output is shifted one cell along the axis chosen by Angle to find the cell clicked for
    /// that exit; Vector3Int is a struct, so o is a copy and outputs is unchanged. Hitting the
    /// checked exit cycles the threshold, and hitting the other exit swaps the exits.
    /// </summary>
    public void InterractWithPoint(Vector3Int point, bool inverseLogic = false)
    {
        PrevSaveValid = false;
        //точка взаимодействия должна находиться где сплиттер ворот
        for (int i = 0; i < outputs.Length; i++)
        {
            var o = outputs[i];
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
                if (i == curCheckExit)
                {
                    NextQuality(inverseLogic);
                }
                else
                    ChangeValidOutput();
            }
        }
    }
    /// <summary>
    /// Blocked by LockedInEditor even inside the editor, unlike NextQuality.
    /// </summary>
    void ChangeValidOutput()
    {
        if (LockedInEditor)
            return;
        curCheckExit = 1 - curCheckExit;
    }
    void NextQuality(bool inverseLogic = false)
    {
        if (LockedInEditor && !ActiveComponent.Model.IsEditor)
            return;
        PrevSaveValid = false;
        int maxQuality = 2;

        // Adding maxQuality before the modulo keeps a backward step non-negative. Example: Quality
        // 1 forward gives 0 + 1 + 2 = 3, 3 % 2 = 1, result 2; Quality 2 forward gives 4 % 2 = 0,
        // result 1; Quality 1 backward gives 1 % 2 = 1, result 2.
        int actualQuality = Quality - 1;
        actualQuality = actualQuality + (inverseLogic ? -1 : 1) + maxQuality;
        actualQuality = actualQuality % maxQuality;
        actualQuality++;
        Quality = actualQuality;
    }
    public override bool SendItem(Vector3Int o, ItemData item)
    {
        return base.SendItem(o, item);
    }

    /// <summary>
    /// Applies the same exit rule as CanReceive on every tick, so a changed curCheckExit or Quality
    /// also affects an item already inside.
    /// </summary>
    public override void Tick()
    {
        CanSend = false;
        if (Item == null)//для стопорения
            Time = 0;
        Item = TPocket.Item;

        if (Item != null)
        {
            CanSend = false;
            int out_index = curCheckExit;
            if (Item.IsCatData())
                out_index = 1 - curCheckExit;
            else if (Item.Quality < Quality)
                out_index = 1 - curCheckExit;
            CanSend = CanSend || CanSendItem(outputs[out_index], Item);
            if (CanSend)
                SendId = out_index;
        }
    }
}
