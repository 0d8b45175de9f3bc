// Stands in for NeuralNetwork.NumSharp's saving of parameter arrays: an NDArray as {"shape": [...], "data": [...]} (float64).
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NumSharp;

namespace NeuralNetwork.NumSharp
{
    public class NDArrayJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(NDArray).IsAssignableFrom(objectType);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var array = (NDArray)value;
            if (ReferenceEquals(array, null))
            {
                writer.WriteNull();
                return;
            }
            writer.WriteStartObject();
            writer.WritePropertyName("shape");
            writer.WriteStartArray();
            foreach (long dim in array.shape)
            {
                writer.WriteValue(dim);
            }
            writer.WriteEndArray();
            writer.WritePropertyName("data");
            writer.WriteStartArray();
            foreach (double v in array.ToArray<double>())
            {
                writer.WriteValue(v);
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            JObject o = JObject.Load(reader);
            var shape = new List<int>();
            foreach (JToken dim in (JArray)o["shape"])
            {
                shape.Add((int)dim);
            }
            var data = new List<double>();
            foreach (JToken v in (JArray)o["data"])
            {
                data.Add((double)v);
            }
            var array = new NDArray(data.ToArray());
            return shape.Count > 1 ? array.reshape(shape.ToArray()) : array;
        }
    }
}
