/*
 * Checks that UseMongo returns the same builder and that the BSON conventions it registers take
 * effect for serialization in the process.
 */
using audit_logs.Utils;
using Microsoft.Extensions.Hosting;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using Xunit;

namespace audit_logs.Tests
{
    public class HostTests
    {
        public class Profile
        {
            public string DisplayName { get; set; }
        }

        [Fact]
        public void UseMongo_RegistersCamelCaseNamesAndIgnoresExtraElements()
        {
            var builder = new HostBuilder();

            Assert.Same(builder, builder.UseMongo());

            // The property DisplayName is written as the element "displayName".
            Assert.Equal(new BsonDocument("displayName", "Ann"), new Profile { DisplayName = "Ann" }.ToBsonDocument());
            // "extra" has no matching property; with extra elements ignored, deserializing it does
            // not throw.
            var read = BsonSerializer.Deserialize<Profile>(new BsonDocument { { "displayName", "Bob" }, { "extra", 1 } });
            Assert.Equal("Bob", read.DisplayName);
        }
    }
}
