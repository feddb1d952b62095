/*
 * Turns a JSON scalar into a bool for bool-typed members. The value's text is lower-cased and
 * trimmed, so JSON true, "IN" or "true" give true, while "out", "false" or 1 give false.
 */
using Newtonsoft.Json;
using System;

namespace DORTEFEN
{
    /// <summary>
    /// Konvertuje textove hodnoty "in", "true" na odpovidajici bool hodnotu
    /// </summary>
    class InOutJsonConverter : JsonConverter
    {
        public override bool CanWrite { get { return false; } }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null leaves reader.Value null, so ToString throws here instead of returning
            // false.
            string value = reader.Value.ToString().ToLower().Trim();
            return value == "in" || value == "true";
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(bool);
        }
    }
}
