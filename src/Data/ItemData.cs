/*
 * An item placed on the map, with a quality, a grid coordinate and a cost range. ToJson
 * hand-writes a cached JSON form holding the type tag and Id, plus the coordinate and quality only
 * when they are set. The Coord setter and the coordinate constructor clear the cache; assigning
 * Coordinate or Quality directly does not.
 */
using Newtonsoft.Json;
using System.IO;
using UnityEngine;

[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class ItemData : MapObject
{
    public int Quality;
    public virtual bool IsCatData() { return false; }
    /// <summary>
    /// Vector3Int.down is (0, -1, 0); a y of -1 marks an item with no placement, and ToJson leaves
    /// its coordinate out.
    /// </summary>
    public Vector3Int Coordinate = Vector3Int.down;
    public int MaxCost = 5;
    public int MinCost = 1;
    public string Categories = string.Empty;

    public ItemData()
    {

    }

    public virtual string ToJson(JsonSerializer serializer)
    {
        if (PrevSaveValid)
            return prevSave;

        var value = this;
        var sw = new StringWriter();

        using (JsonTextWriter writer = new JsonTextWriter(sw))
        {
            writer.WriteStartObject();

            writer.WritePropertyName("$type");
            writer.WriteValue("ItemData, Assembly-CSharp");

            writer.WritePropertyName("Id");
            writer.WriteValue(value.Id);

            if (value.Coordinate.y != -1)
            {
                writer.WritePropertyName("Coordinate");
                serializer.Serialize(writer, value.Coordinate);
            }
            // A quality of zero is left out of the output, so a missing key means zero.
            if (Quality != 0)
            {
                writer.WritePropertyName("Quality");
                serializer.Serialize(writer, value.Quality);
            }

            writer.WriteEndObject();
        }

        prevSave = sw.ToString();
        PrevSaveValid = true;
        return prevSave;
    }

    /// <summary>
    /// Sets Id and Quality only; the coordinate keeps its unplaced default and the cache flag is
    /// not changed.
    /// </summary>
    public ItemData(string type, int quality = 0)
    {
        Id = type;
        Quality = quality;
    }

    public ItemData(string type, int x, int y)
    {
        Id = type;
        // Assigning through Coord clears the cache. The z value is always 0 for items built this
        // way.
        Coord = new Vector3Int(x, y, 0);
        PrevSaveValid = false;
    }

    public Vector3Int Coord
    {
        get => Coordinate;
        set
        {
            PrevSaveValid = false;
            Coordinate = value;
        }
    }
}
