/*
 * Checks AuditRecord's text rendering, the conversion of BSON change values into plain .NET values
 * and the mapping to its DTO. All of it runs in memory, without a database.
 */
using System;
using System.Collections.Generic;
using audit.Model;
using audit_logs.Utils;
using MongoDB.Bson;
using Xunit;

namespace audit_logs.Tests
{
    public class AuditRecordTests
    {
        [Fact]
        public void ToString_RendersArraysDocumentsAndNullsAsReadableText()
        {
            // An empty array, a mixed array, a BSON null and a nested document cover each way
            // ToString renders a value.
            var record = new AuditRecord
            {
                EntityType = "Order",
                RecordId = "r1",
                UserId = "ann",
                ActionType = "update",
                Changes = new List<AuditRecord.Change>
                {
                    new AuditRecord.Change { Field = "tags", OldValue = new BsonArray(), NewValue = new BsonArray { "a", 2 }, ValueType = "array" },
                    new AuditRecord.Change { Field = "address", OldValue = BsonNull.Value, NewValue = new BsonDocument { { "city", "Oslo" }, { "codes", new BsonArray { 1 } } }, ValueType = "object" }
                }
            };

            var text = record.ToString();

            Assert.Contains("Entity Type: Order, Record ID: r1, User ID: ann, Action Type: update", text);
            // Arrays render in brackets with unquoted items, documents as {key: value}, and
            // BsonNull as the word null.
            Assert.Contains("Field: tags, Old Value: [], New Value: [a, 2], Value Type: array", text);
            Assert.Contains("Field: address, Old Value: null, New Value: {city: Oslo, codes: [1]}, Value Type: object", text);
        }

        [Fact]
        public void ConvertBsonValue_TurnsBsonIntoPlainValues()
        {
            var id = ObjectId.GenerateNewId();
            // ObjectId becomes its string, an array becomes List<object> with BsonNull as null,
            // and a document becomes Dictionary<string, object>.
            var converted = AuditRecord.Change.ConvertBsonValue(new BsonDocument
            {
                { "id", id },
                { "list", new BsonArray { 1, BsonNull.Value, new BsonDocument("x", 2L) } },
                { "price", new BsonDecimal128(1.5m) }
            });

            var dict = Assert.IsType<Dictionary<string, object>>(converted);
            Assert.Equal(id.ToString(), dict["id"]);
            var list = Assert.IsType<List<object>>(dict["list"]);
            Assert.Equal(1, list[0]);
            Assert.Null(list[1]);
            // An Int64 inside a nested document stays a long (2L), not an int.
            Assert.Equal(2L, Assert.IsType<Dictionary<string, object>>(list[2])["x"]);
            // Decimal128 is not unwrapped to decimal; it comes back as its JSON text.
            Assert.Equal(new BsonDecimal128(1.5m).ToJson(), dict["price"]);
            Assert.Null(AuditRecord.Change.ConvertBsonValue(null));
        }

        [Fact]
        public void ToDto_CopiesFieldsAndGivesAnEmptyListForNullChanges()
        {
            var record = new AuditRecord { Id = ObjectId.GenerateNewId(), UserId = "ann", ActionTime = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc) };

            // Changes is left unset here, and ToDto still gives an empty list rather than null;
            // the ObjectId Id becomes its string.
            var dto = record.ToDto();

            Assert.Equal(record.Id.ToString(), dto.Id);
            Assert.Equal("ann", dto.UserId);
            Assert.Equal(record.ActionTime, dto.ActionTime);
            Assert.Empty(dto.Changes);

            record.Changes = new List<AuditRecord.Change> { new AuditRecord.Change { Field = "n", OldValue = BsonNull.Value, NewValue = 3, ValueType = "int" } };
            var change = Assert.Single(record.ToDto().Changes);
            // BsonNull maps to null and the BSON int 3 to a plain 3.
            Assert.Equal(("n", null, 3, "int"), (change.Field, change.OldValue, change.NewValue, change.ValueType));
        }
    }
}
