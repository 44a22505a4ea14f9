/*
 * Computes field-level differences between two versions of an object as AuditRecord.Change
 * entries. GetDifferences serialises each side with JsonConverter and parses it with Json.NET.
 * Anything that is not a JSON object counts as an empty object, and JsonClean strips nulls before
 * CompareJTokens walks both trees. The walk finds additions and modifications by scanning the
 * modified side and deletions by scanning the original, recursing only where both sides hold
 * objects. Each recorded value is converted to a BsonValue and labelled with a type name for
 * storage.
 */
using audit.Model;
using MongoDB.Bson;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace audit_logs.Utils
{
    public class JsonComparer
    {
        public List<AuditRecord.Change> GetDifferences(object originalJson, object modifiedJson)
        {
            List<AuditRecord.Change> changes = new List<AuditRecord.Change>();
            // A null input stands for an empty object, so comparing null with an object records
            // every property as added.
            string originalString = originalJson != null ? JsonConverter.ConvertObjectToJson(originalJson) : "{}";
            string modifiedString = modifiedJson != null ? JsonConverter.ConvertObjectToJson(modifiedJson) : "{}";

            var originalObject = ParseAsJObject(originalString);
            var modifiedObject = ParseAsJObject(modifiedString);

            if (originalObject != null)
                originalObject = JsonClean.CleanJObject(originalObject);

            if (modifiedObject != null)
                modifiedObject = JsonClean.CleanJObject(modifiedObject);

            // Example: original {"a":1,"b":{"c":2}} and modified {"a":1,"b":{"c":3},"d":"x"} yield
            // b.c from 2 to 3 typed int, then d from null to x typed string.
            CompareJTokens(originalObject ?? new JObject(), modifiedObject ?? new JObject(), changes, string.Empty);
            return changes;
        }

        private static JObject? ParseAsJObject(string json)
        {
            try
            {
                // Valid JSON that is not an object, such as an array or a bare number, also yields
                // null here through the as cast.
                return JToken.Parse(json) as JObject;
            }
            catch
            {
                return null;
            }
        }
        private void CompareJTokens(JToken original, JToken modified, List<AuditRecord.Change> changes, string path)
        {
            // Backward detection for additions or modifications
            foreach (var newProperty in modified.Children<JProperty>())
            {
                var propertyPath = string.IsNullOrEmpty(path) ? newProperty.Name : $"{path}.{newProperty.Name}";

                // The indexer returns null for a name the original lacks, and that null is what
                // marks an addition below.
                var originalValue = original[newProperty.Name];
                var modifiedValue = newProperty.Value;

                // Include changes where the new value is not null, or the original value is not null
                if (originalValue != null || modifiedValue.Type != JTokenType.Null)
                {
                    if (originalValue == null)
                    {
                        // Addition (from null/missing to new value)
                        changes.Add(new AuditRecord.Change
                        {
                            Field = propertyPath,
                            OldValue = BsonNull.Value,
                            NewValue = this.ConvertToBsonValue(modifiedValue),
                            ValueType = GetBsonType(modifiedValue)
                        });
                    }
                    else if (!JToken.DeepEquals(originalValue, modifiedValue))
                    {
                        // Only object-to-object changes are broken down by path. Arrays and type
                        // changes are recorded whole, so one changed array element logs the entire
                        // old and new array.
                        if (originalValue.Type == JTokenType.Object && modifiedValue.Type == JTokenType.Object)
                        {
                            // Recursively compare if both are objects
                            CompareJTokens(originalValue, modifiedValue, changes, propertyPath);
                        }
                        else
                        {
                            //Modification (existing property value changed)
                            changes.Add(new AuditRecord.Change
                            {
                                Field = propertyPath,
                                OldValue = this.ConvertToBsonValue(originalValue),
                                NewValue = this.ConvertToBsonValue(modifiedValue),
                                ValueType = GetBsonType(modifiedValue)
                            });
                        }
                    }
                }
            }

            // Forward detection for deletions
            foreach (var oldProperty in original.Children<JProperty>())
            {
                // Both trees were cleaned, so null-valued properties no longer exist and only
                // names absent from modified are reported here.
                var propertyPath = string.IsNullOrEmpty(path) ? oldProperty.Name : $"{path}.{oldProperty.Name}";

                // Check if the property is missing in modified object or has a null value
                if (modified[oldProperty.Name] == null)
                {
                    // Deletion (from existing value to null/missing)
                    changes.Add(new AuditRecord.Change
                    {
                        Field = propertyPath,
                        OldValue = this.ConvertToBsonValue(oldProperty.Value),
                        NewValue = BsonNull.Value, // Explicit null for deletion
                        ValueType = GetBsonType(oldProperty.Value)
                    });
                }
            }
        }

        private BsonValue ConvertToBsonValue(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Date:
                    // Json.NET's parser turns ISO-style date strings into Date tokens, so such
                    // strings are stored as BSON dates.
                    return new BsonDateTime(token.ToObject<DateTime>());
                case JTokenType.String:
                    return new BsonString(token.ToString()); // Preserve formatting as string
                case JTokenType.Integer:
                    var longValue = token.ToObject<long>();
                    // Integers that fit in 32 bits become Int32 and larger ones Int64: 42 is
                    // stored as Int32, 3000000000 as Int64.
                    return longValue >= int.MinValue && longValue <= int.MaxValue ? BsonValue.Create((int)longValue) : BsonValue.Create(longValue);
                case JTokenType.Float:
                    return BsonValue.Create(token.ToObject<double>());
                case JTokenType.Boolean:
                    return new BsonBoolean(token.ToObject<bool>());
                case JTokenType.Null:
                    return BsonNull.Value; // Handle null value
                case JTokenType.Object:
                    // Nested objects round-trip through their JSON text into a BsonDocument.
                    return BsonDocument.Parse(token.ToString());
                case JTokenType.Array:
                    var array = new BsonArray();
                    foreach (var item in token.Children())
                    {
                        array.Add(ConvertToBsonValue(item));
                    }
                    return array;
                default:
                    return new BsonString(token.ToString()); // Default to string for unknown types
            }
        }
        /// <summary>
        /// Produces the ValueType label, which describes the old value for deletions and the new
        /// value otherwise.
        /// </summary>
        private string GetBsonType(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.String:
                    return "string";
                case JTokenType.Integer:
                    return "int";
                case JTokenType.Float:
                    return "double";
                case JTokenType.Boolean:
                    return "bool";
                case JTokenType.Date:
                    return "date"; // `System.DateTime`
                case JTokenType.Null:
                    return "null";
                case JTokenType.Object:
                    return "object"; // Nested JSON object
                case JTokenType.Array:
                    return "array"; // Nested JSON array
                default:
                    return "unknown"; // Fallback for unsupported types
            }
        }

    }
}
