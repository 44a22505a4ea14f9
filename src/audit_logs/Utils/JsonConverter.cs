/*
 * Turns an arbitrary object into JSON text for comparison. A string that already parses as JSON
 * with Json.NET is returned unchanged rather than serialised again into a quoted string. Anything
 * else goes through System.Text.Json with indentation and relaxed escaping, and a serialisation
 * exception yields a plain message string instead of JSON.
 */
using System;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace audit_logs.Utils
{
    public static class JsonConverter
    {
        public static string ConvertObjectToJson(object obj)
        {
            try
            {
                if (obj is string value && IsValidJson(value))
                {
                    return value;
                }

                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping // this will not escape special characters
                };

                // Serialize the object
                return JsonSerializer.Serialize(obj, options);
            }
            catch (Exception ex)
            {
                // This text does not parse as JSON, so GetDifferences treats that side as an empty
                // object.
                return "Error converting object to JSON: " + ex.Message;
            }
        }

        private static bool IsValidJson(string jsonString)
        {
            try
            {
                Newtonsoft.Json.Linq.JToken.Parse(jsonString);
                return true; // Valid JSON
            }
            catch
            {
                return false; // Invalid JSON
            }
        }
    }
}
