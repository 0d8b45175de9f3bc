/*
 * Generic holders for two, three or four values with public getters and setters. Pair and Triple
 * are tied to GlobalSettings.JsonManualConverter through JsonConverter attributes. Each has a
 * ToJson that writes one JSON object whose properties, First, Second and then Third, are
 * serialized in order with the caller's serializer. QuadPair has neither a converter nor a ToJson.
 */
using Newtonsoft.Json;

[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class Pair<T, U>
{
    public Pair()
    {
    }

    public Pair(T first, U second)
    {
        First = first;
        Second = second;
    }

    /// <summary>
    /// Writes into a fresh StringWriter, so the result holds only this object's JSON. Each value
    /// goes through the given serializer, so its settings and converters apply.
    /// </summary>
    public string ToJson(JsonSerializer serializer)
    {
        var s = this;
        var s2 = new System.IO.StringWriter();
        var js = new JsonTextWriter(s2);
        js.WriteStartObject();
        js.WritePropertyName("First");
        serializer.Serialize(js, s.First);
        js.WritePropertyName("Second");
        serializer.Serialize(js, s.Second);
        js.WriteEndObject();
        return s2.ToString();
    }

    public T First { get; set; }
    public U Second { get; set; }
}

[JsonConverter(typeof(GlobalSettings.JsonManualConverter))]
public class Triple<T, U, Q>
{
    bool PrevSaveValid          = false;
    string prevSave             = string.Empty;

    public Triple()
    {
    }

    public Triple(T first, U second, Q third)
    {
        First = first;
        Second = second;
        Third = third;
    }

    /// <summary>
    /// Same layout as Pair.ToJson plus a third property; three integers give
    /// {"First":1,"Second":2,"Third":3}.
    /// </summary>
    public string ToJson(JsonSerializer serializer)
    {
        var s = this;
        var s2 = new System.IO.StringWriter();
        var js = new JsonTextWriter(s2);
        js.WriteStartObject();
        js.WritePropertyName("First");
        serializer.Serialize(js, s.First);
        js.WritePropertyName("Second");
        serializer.Serialize(js, s.Second);
        js.WritePropertyName("Third");
        serializer.Serialize(js, s.Third);
        js.WriteEndObject();
        return s2.ToString();
    }

    public T First { get; set; }
    public U Second { get; set; }
    public Q Third { get; set; }
}

public class QuadPair<T, U, Q, W>
{
    public QuadPair()
    {
    }

    public QuadPair(T first, U second, Q third, W fourth)
    {
        First = first;
        Second = second;
        Third = third;
        Fourth = fourth;
    }

    public T First { get; set; }
    public U Second { get; set; }
    public Q Third { get; set; }
    public W Fourth { get; set; }
}
