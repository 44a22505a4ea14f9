/*
 * Defines the stored form of one audit entry and its field-level changes, with BSON element names
 * fixed by attributes. It also has helpers that turn the stored BsonValue payloads into text or
 * into plain CLR objects. ToString and FormatBsonValue build a readable summary, recursing into
 * arrays and documents. Change.ConvertBsonValue produces the primitives, lists and dictionaries
 * that the DTO mapper passes on. Old and new values stay raw BsonValue so that one change can hold
 * any JSON-derived type.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System;
using System.Collections.Generic;
using System.Text;

namespace audit.Model;
public class AuditRecord
{
    [BsonId]
    public ObjectId Id { get; set; }

    [BsonElement("entity_type")]
    public string EntityType { get; set; }

    [BsonElement("record_id")]
    public string RecordId { get; set; }

    [BsonElement("user_id")]
    public string UserId { get; set; }

    [BsonElement("action_type")]
    public string ActionType { get; set; }

    [BsonElement("action_time")]
    public DateTime ActionTime { get; set; }

    [BsonElement("changes")]
    public List<Change> Changes { get; set; }

    [BsonElement("reason")]
    public string Reason { get; set; }

    [BsonElement("user_ip_address")]
    public string UserIpAddress { get; set; }

    public override string ToString()
    {
        var builder = new StringBuilder();
        // Each change gets its own line inside the Changes part of the summary, so the result
        // spans several lines when there is more than one change.
        foreach (var change in Changes)
        {
            builder.AppendLine($"Field: {change.Field}, Old Value: {FormatBsonValue(change.OldValue)}, New Value: {FormatBsonValue(change.NewValue)}, Value Type: {change.ValueType}");
        }

        return $"ID: {Id}, Entity Type: {EntityType}, Record ID: {RecordId}, User ID: {UserId}, Action Type: {ActionType}, Action Time: {ActionTime}, Reason: {Reason}, User IP: {UserIpAddress}, Changes: {builder.ToString()}";
    }

    private string FormatBsonValue(BsonValue value)
    {
        // A C# null and a stored BSON null both print as the word null.
        if (value == null || value.IsBsonNull)
        {
            return "null";
        }

        switch (value.BsonType)
        {
            case BsonType.Array:
                var arrayBuilder = new StringBuilder("[");
                foreach (var item in value.AsBsonArray)
                {
                    arrayBuilder.Append(FormatBsonValue(item) + ", ");
                }
                // Length is still 1 for an empty array, just the opening bracket, so nothing is
                // trimmed and the result is []. For [1, 2] the loop builds "[1, 2, " and dropping
                // two characters leaves "[1, 2]".
                if (arrayBuilder.Length > 1) arrayBuilder.Length -= 2; // Remove trailing comma
                arrayBuilder.Append("]");
                return arrayBuilder.ToString();
            case BsonType.Document:
                var docBuilder = new StringBuilder("{");
                foreach (var element in value.AsBsonDocument)
                {
                    docBuilder.Append($"{element.Name}: {FormatBsonValue(element.Value)}, ");
                }
                // Same trimming as for arrays: an empty document renders as {}, and {a: 1} comes
                // from "{a: 1, ".
                if (docBuilder.Length > 1) docBuilder.Length -= 2; // Remove trailing comma
                docBuilder.Append("}");
                return docBuilder.ToString();
        }

        return value.ToString(); // Default BSON to string
    }
    public class Change
    {
        [BsonElement("field")]
        public string Field { get; set; }

        [BsonElement("old_value")]
        public BsonValue OldValue { get; set; }

        [BsonElement("new_value")]
        public BsonValue NewValue { get; set; }

        /// <summary>
        /// A label such as string, int or object, taken from the JSON token and kept apart from the
        /// BSON value itself.
        /// </summary>
        [BsonElement("value_type")]
        public string ValueType { get; set; }
        /// <summary>
        /// Turns a stored value into a CLR object for serializers outside BSON. Nulls become null
        /// and scalars their .NET type. Arrays become a List of converted items and documents a
        /// Dictionary keyed by element name, recursing at each level.
        /// </summary>
        public static object ConvertBsonValue(BsonValue bsonValue)
        {
            if (bsonValue == null || bsonValue.IsBsonNull)
            {
                return null; // Return null for BSON nulls or if value is null
            }

            switch (bsonValue.BsonType)
            {
                case BsonType.String:
                    return bsonValue.AsString;
                case BsonType.Int32:
                    return bsonValue.AsInt32;
                case BsonType.Int64:
                    return bsonValue.AsInt64;
                case BsonType.Boolean:
                    return bsonValue.AsBoolean;
                case BsonType.DateTime:
                    // Dates are normalised to UTC, and ObjectIds below become their hex string
                    // form.
                    return bsonValue.ToUniversalTime();
                case BsonType.Double:
                    return bsonValue.AsDouble;
                case BsonType.ObjectId:
                    return bsonValue.AsObjectId.ToString();
                case BsonType.Array:
                    // Handle BSON array conversion
                    BsonArray bsonArray = bsonValue.AsBsonArray;
                    var list = new List<object>();
                    foreach (var item in bsonArray)
                    {
                        list.Add(ConvertBsonValue(item)); // Recursively convert each item
                    }
                    return list;
                case BsonType.Document:
                    // Handle BSON document conversion (nested object)
                    var bsonDoc = bsonValue.AsBsonDocument;
                    var dict = new Dictionary<string, object>();
                    foreach (var element in bsonDoc)
                    {
                        dict[element.Name] = ConvertBsonValue(element.Value); // Recursively convert nested values
                    }
                    return dict;
                default:
                    return bsonValue.ToJson(); // Default case: convert unhandled types to JSON string
            }
        }
    }
}
