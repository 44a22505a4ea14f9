/*
 * Checks that both copy paths return a separate object graph carrying the same values. No database
 * operation is run.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using audit_logs.Services;
using MongoDB.Driver;
using Xunit;

namespace audit_logs.Tests
{
    public class DeepCopyTests
    {
        public class Sample
        {
            public string Name { get; set; }
            public List<string> Tags { get; set; }
            public Sample Child { get; set; }
        }

        /// <summary>A service over a database that is never reached: these calls need none.</summary>
        internal static AuditService OfflineAuditService() =>
            new AuditService(new MongoClient("mongodb://127.0.0.1:9").GetDatabase("offline"));

        private static Sample NewSample() => new Sample { Name = "a", Tags = new List<string> { "x" }, Child = new Sample { Name = "b" } };

        /// <summary>
        /// NotSame on the root, the list and the child proves the copy is deep; the value checks
        /// prove its content.
        /// </summary>
        private static void AssertDeepCopy(Sample source, Sample copy)
        {
            Assert.NotSame(source, copy);
            Assert.NotSame(source.Tags, copy.Tags);
            Assert.NotSame(source.Child, copy.Child);
            Assert.Equal(("a", "x", "b"), (copy.Name, copy.Tags[0], copy.Child.Name));
        }

        [Fact]
        public async Task DeepCopyAsync_CopiesThroughBsonInBothServices()
        {
            var source = NewSample();

            // DeepCopyService and AuditService.DeepCopyAsync must both produce deep copies.
            AssertDeepCopy(source, await new DeepCopyService().DeepCopyAsync(source));
            AssertDeepCopy(source, await OfflineAuditService().DeepCopyAsync(source));
        }

        [Fact]
        public async Task JsonDeepCopyAsync_CopiesThroughJsonAndThrowsOnANullSource()
        {
            var service = OfflineAuditService();
            var source = NewSample();

            AssertDeepCopy(source, await service.JsonDeepCopyAsync(source));
            // A null source makes the JSON copy throw InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => service.JsonDeepCopyAsync<Sample>(null));
        }
    }
}
