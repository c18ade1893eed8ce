// Stand-in for MiniJSON: parses with System.Text.Json into Dictionary<string, object>, List<object> and plain values.
using System.Collections.Generic;
using System.Text.Json;

namespace MiniJSON
{
    public static class Json
    {
        // null, not a throw, for text that is not JSON
        public static object Deserialize(string json)
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(json ?? string.Empty);
                return ToObject(document.RootElement);
            }
            catch(JsonException)
            {
                return null;
            }
        }

        private static object ToObject(JsonElement element)
        {
            switch(element.ValueKind)
            {
                case JsonValueKind.Object:
                    Dictionary<string, object> dictionary = new Dictionary<string, object>();
                    foreach(JsonProperty property in element.EnumerateObject())
                        dictionary[property.Name] = ToObject(property.Value);
                    return dictionary;
                case JsonValueKind.Array:
                    List<object> list = new List<object>();
                    foreach(JsonElement item in element.EnumerateArray())
                        list.Add(ToObject(item));
                    return list;
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    return element.TryGetInt64(out long integer) ? integer : element.GetDouble();
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return element.GetBoolean();
                default:
                    return null;
            }
        }
    }
}
