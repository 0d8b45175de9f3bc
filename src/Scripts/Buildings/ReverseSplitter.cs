/*
 * Builds a two-way splitter whose toggle swaps which of its two output cells sits on each side,
 * and writes its state to JSON by hand. InterractWithPoint flips curCheckExit and swaps one
 * coordinate of outputs[0] and outputs[1]. PasteConfig reuses that toggle to copy another
 * splitter's state, and ToJson caches its text until PrevSaveValid is cleared.
 */
using System.IO;
using UnityEngine;
using Newtonsoft.Json;

[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class ReverseSplitter : Splitter
{

    /// <summary>
    /// Alternates between 0 and 1; its value always matches the number of output swaps modulo 2.
    /// </summary>
    public int curCheckExit;

    /// <summary>
    /// On an even Angle the y values are swapped, on an odd Angle the x values: outputs (3,4) and
    /// (5,6) become (3,6) and (5,4). outputs must hold at least two entries.
    /// </summary>
    public void InterractWithPoint()
    {
        PrevSaveValid = false;
        curCheckExit = 1 - curCheckExit;
        if (Angle % 2 == 0)
        {
            var swap = outputs[0].y;
            outputs[0].y = outputs[1].y;
            outputs[1].y = swap;
        }
        else
        {
            var swap = outputs[0].x;
            outputs[0].x = outputs[1].x;
            outputs[1].x = swap;
        }
    }

    /// <summary>
    /// b must be a ReverseSplitter. The method toggles only when the states differ, so the outputs
    /// end up in the same state as the source.
    /// </summary>
    public override void PasteConfig(Building b)
    {
        var temp = b as ReverseSplitter;
        if (curCheckExit != temp.curCheckExit)
            InterractWithPoint();
        PrevSaveValid = false;
    }

    public override bool IsSimpleSplitter
    {
        get
        {
            return true;
        }
    }

    public override string ToJson(JsonSerializer serializer)
    {
        // Returns the cached text until a mutation clears PrevSaveValid.
        if (PrevSaveValid)
            return prevSave;
        var json = this;
        StringWriter sw = new StringWriter();
        using (JsonTextWriter writer = new JsonTextWriter(sw))
        {
            writer.WriteStartObject();
            writer.WritePropertyName("$type");
            writer.WriteValue("ReverseSplitter, Assembly-CSharp");
            writer.WritePropertyName("BData");
            serializer.Serialize(writer, json.BData);

            writer.WritePropertyName("Coordinate");
            serializer.Serialize(writer, json.Coordinate);
            if (json.Angle > 0)
            {
                writer.WritePropertyName("Angle");
                writer.WriteValue(json.Angle);
            }
            if (json.Locked)
            {
                writer.WritePropertyName("Locked");
                writer.WriteValue(true);
            }
            if (json.LockedInEditor)
            {
                writer.WritePropertyName("LockedInEditor");
                writer.WriteValue(true);
            }
            writer.WritePropertyName("tiles");
            writer.WriteStartArray();
            foreach (Vector3Int v3 in json.tiles)
                serializer.Serialize(writer, v3);
            writer.WriteEndArray();

            writer.WritePropertyName("outputs");
            writer.WriteStartArray();
            foreach (Vector3Int v3 in json.outputs)
                serializer.Serialize(writer, v3);
            writer.WriteEndArray();

            // The pocket and a zero curCheckExit are left out when they hold defaults.
            if (!TPocket.Empty)
            {
                writer.WritePropertyName("TPocket");
                serializer.Serialize(writer, json.TPocket);
            }
            if (json.curCheckExit != default(int))
            {
                writer.WritePropertyName("curCheckExit");
                writer.WriteValue(json.curCheckExit);
            }

            if (json.Blueprint)
            {
                writer.WritePropertyName("Blueprint");
                writer.WriteValue(true);
            }

            writer.WriteEndObject();
        }
        prevSave = sw.ToString();
        PrevSaveValid = true;
        return prevSave;
    }
}
