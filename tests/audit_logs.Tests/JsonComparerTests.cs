/*
 * Checks JsonComparer.GetDifferences on anonymous objects and JSON text, and
 * JsonConverter.ConvertObjectToJson. Each difference is a Change holding a dotted field path, the
 * old and new BSON values, with BsonNull for a side that lacks the field, and a value type name.
 */
using System.Linq;
using audit_logs.Utils;
using MongoDB.Bson;
using Xunit;

namespace audit_logs.Tests
{
    public class JsonComparerTests
    {
        private readonly JsonComparer _comparer = new JsonComparer();

        [Fact]
        public void GetDifferences_ReportsAdditionModificationAndDeletionBetweenObjects()
        {
            // Name is modified, Zip is added and City is deleted, while the equal Age is skipped:
            // three changes.
            var changes = _comparer.GetDifferences(new { Name = "Ann", Age = 30, City = "Oslo" }, new { Name = "Bob", Age = 30, Zip = "0150" });

            Assert.Equal(3, changes.Count);
            var name = changes.Single(c => c.Field == "Name");
            Assert.Equal(("Ann", "Bob", "string"), (name.OldValue.AsString, name.NewValue.AsString, name.ValueType));
            var zip = changes.Single(c => c.Field == "Zip");
            Assert.True(zip.OldValue.IsBsonNull);
            Assert.Equal("0150", zip.NewValue.AsString);
            var city = changes.Single(c => c.Field == "City");
            Assert.Equal("Oslo", city.OldValue.AsString);
            Assert.True(city.NewValue.IsBsonNull);
        }

        [Fact]
        public void GetDifferences_JoinsNestedPathsWithDotsAndTakesAnArrayAsOneChange()
        {
            // Nested objects are compared field by field, but an array counts as one value, so a
            // single different item reports the whole array.
            var changes = _comparer.GetDifferences(
                "{\"address\":{\"city\":\"Oslo\",\"zip\":\"1\"},\"tags\":[1,2]}",
                "{\"address\":{\"city\":\"Bergen\",\"zip\":\"1\"},\"tags\":[1,3]}");

            // Changes come back in the order of the document's fields.
            Assert.Equal(new[] { "address.city", "tags" }, changes.Select(c => c.Field));
            var tags = changes[1];
            Assert.Equal("array", tags.ValueType);
            Assert.Equal(new BsonArray { 1, 2 }, tags.OldValue);
            Assert.Equal(new BsonArray { 1, 3 }, tags.NewValue);
        }

        [Fact]
        public void GetDifferences_StripsNullValuedFieldsFirst()
        {
            // Null-valued fields are removed before comparing, so null -> 5 reads as an addition.
            var added = Assert.Single(_comparer.GetDifferences("{\"a\":null,\"b\":1}", "{\"a\":5,\"b\":1}"));
            Assert.Equal("a", added.Field);
            Assert.True(added.OldValue.IsBsonNull);
            Assert.Equal(5, added.NewValue.AsInt32);

            var deleted = Assert.Single(_comparer.GetDifferences("{\"a\":5}", "{\"a\":null}"));
            Assert.Equal(5, deleted.OldValue.AsInt32);
            Assert.True(deleted.NewValue.IsBsonNull);
            // In a deletion, ValueType comes from the old value.
            Assert.Equal("int", deleted.ValueType);
        }

        [Fact]
        public void GetDifferences_KeepsInt32AndInt64Apart()
        {
            // 5 fits in Int32, but 3000000000 exceeds Int32.MaxValue (2147483647), so it parses as
            // Int64.
            var change = Assert.Single(_comparer.GetDifferences("{\"n\":5}", "{\"n\":3000000000}"));

            Assert.Equal(BsonType.Int32, change.OldValue.BsonType);
            Assert.Equal(BsonType.Int64, change.NewValue.BsonType);
            Assert.Equal(3000000000L, change.NewValue.AsInt64);
        }

        [Fact]
        public void GetDifferences_ComparesInputThatIsNotAJsonObjectAsEmpty()
        {
            // Text that is not a JSON object is compared as an empty object, so "a" is reported as
            // added.
            var change = Assert.Single(_comparer.GetDifferences("not json", "{\"a\":true}"));

            Assert.Equal("a", change.Field);
            Assert.True(change.OldValue.IsBsonNull);
            Assert.Equal("bool", change.ValueType);
            // An array and null both count as empty, so there are no differences.
            Assert.Empty(_comparer.GetDifferences("[1,2]", null));
        }

        [Fact]
        public void ConvertObjectToJson_PassesJsonTextThroughAndLeavesSpecialCharactersUnescaped()
        {
            // JSON text passes through unchanged, while a plain string becomes a JSON string with
            // "<" left unescaped.
            Assert.Equal("{\"a\":1}", JsonConverter.ConvertObjectToJson("{\"a\":1}"));
            Assert.Equal("\"plain <text>\"", JsonConverter.ConvertObjectToJson("plain <text>"));
            // Objects are written indented and keep non-ASCII letters and "&" as they are.
            Assert.Contains("\"Name\": \"Åse & Øystein\"", JsonConverter.ConvertObjectToJson(new { Name = "Åse & Øystein" }));
        }
    }
}
