// Stands in for the Windows Runtime's Windows.Data.Json, over System.Text.Json, so that the component runs off Windows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Windows.Data.Json
{
    public enum JsonValueType
    {
        Null,
        Boolean,
        Number,
        String,
        Array,
        Object
    }

    public interface IJsonValue
    {
        JsonValueType ValueType { get; }
        double GetNumber();
        string GetString();
        bool GetBoolean();
        JsonObject GetObject();
    }

    public sealed class JsonValue : IJsonValue
    {
        internal readonly object Value;

        internal JsonValue(JsonValueType type, object value)
        {
            ValueType = type;
            Value = value;
        }

        public JsonValueType ValueType { get; }

        public static JsonValue Parse(string input)
        {
            using (var document = JsonDocument.Parse(input))
            {
                var value = Json.From(document.RootElement);
                return value as JsonValue ?? new JsonValue(value.ValueType, value);
            }
        }

        public static JsonValue CreateStringValue(string input)
        {
            return new JsonValue(JsonValueType.String, input);
        }

        public double GetNumber() => (double)Get(JsonValueType.Number);
        public string GetString() => (string)Get(JsonValueType.String);
        public bool GetBoolean() => (bool)Get(JsonValueType.Boolean);
        public JsonObject GetObject() => (JsonObject)Get(JsonValueType.Object);

        object Get(JsonValueType type)
        {
            if (type != ValueType)
            {
                throw Json.Mismatch(ValueType, type);
            }
            return Value;
        }
    }

    public sealed class JsonObject : Dictionary<string, IJsonValue>, IJsonValue
    {
        public JsonValueType ValueType => JsonValueType.Object;
        public double GetNumber() => throw Json.Mismatch(ValueType, JsonValueType.Number);
        public string GetString() => throw Json.Mismatch(ValueType, JsonValueType.String);
        public bool GetBoolean() => throw Json.Mismatch(ValueType, JsonValueType.Boolean);
        public JsonObject GetObject() => this;

        public static bool TryParse(string input, out JsonObject result)
        {
            try
            {
                result = JsonValue.Parse(input).GetObject();
                return true;
            }
            catch (Exception)
            {
                result = null;
                return false;
            }
        }

        public string GetNamedString(string name) => this[name].GetString();
        public JsonArray GetNamedArray(string name) => (JsonArray)this[name];

        public JsonObject GetNamedObject(string name, JsonObject defaultValue)
        {
            IJsonValue value;
            return TryGetValue(name, out value) ? value.GetObject() : defaultValue;
        }

        public void SetNamedValue(string name, IJsonValue value)
        {
            this[name] = value;
        }

        // Compact JSON
        public string Stringify()
        {
            var output = new MemoryStream();
            using (var writer = new Utf8JsonWriter(output, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            {
                Json.Write(writer, this);
            }
            return Encoding.UTF8.GetString(output.ToArray());
        }
    }

    public sealed class JsonArray : List<IJsonValue>, IJsonValue
    {
        public JsonValueType ValueType => JsonValueType.Array;
        public double GetNumber() => throw Json.Mismatch(ValueType, JsonValueType.Number);
        public string GetString() => throw Json.Mismatch(ValueType, JsonValueType.String);
        public bool GetBoolean() => throw Json.Mismatch(ValueType, JsonValueType.Boolean);
        public JsonObject GetObject() => throw Json.Mismatch(ValueType, JsonValueType.Object);
    }

    static class Json
    {
        internal static InvalidOperationException Mismatch(JsonValueType kind, JsonValueType wanted)
        {
            return new InvalidOperationException($"The JSON value is {kind}, not {wanted}");
        }

        internal static IJsonValue From(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    var obj = new JsonObject();
                    foreach (var member in element.EnumerateObject())
                    {
                        obj[member.Name] = From(member.Value);
                    }
                    return obj;
                case JsonValueKind.Array:
                    var array = new JsonArray();
                    foreach (var item in element.EnumerateArray())
                    {
                        array.Add(From(item));
                    }
                    return array;
                case JsonValueKind.String:
                    return JsonValue.CreateStringValue(element.GetString());
                case JsonValueKind.Number:
                    return new JsonValue(JsonValueType.Number, element.GetDouble());
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return new JsonValue(JsonValueType.Boolean, element.GetBoolean());
                default:
                    return new JsonValue(JsonValueType.Null, null);
            }
        }

        internal static void Write(Utf8JsonWriter writer, IJsonValue value)
        {
            if (value is JsonValue wrapper && wrapper.Value is IJsonValue inner)
            {
                value = inner;
            }
            switch (value.ValueType)
            {
                case JsonValueType.Object:
                    writer.WriteStartObject();
                    foreach (var member in (JsonObject)value)
                    {
                        writer.WritePropertyName(member.Key);
                        Write(writer, member.Value);
                    }
                    writer.WriteEndObject();
                    break;
                case JsonValueType.Array:
                    writer.WriteStartArray();
                    foreach (var item in (JsonArray)value)
                    {
                        Write(writer, item);
                    }
                    writer.WriteEndArray();
                    break;
                case JsonValueType.String:
                    writer.WriteStringValue(value.GetString());
                    break;
                case JsonValueType.Number:
                    writer.WriteNumberValue(value.GetNumber());
                    break;
                case JsonValueType.Boolean:
                    writer.WriteBooleanValue(value.GetBoolean());
                    break;
                default:
                    writer.WriteNullValue();
                    break;
            }
        }
    }
}
