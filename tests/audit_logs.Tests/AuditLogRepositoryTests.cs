/*
 * Exercises each repository call through the shared MongoStandIn collection fixture. Most tests
 * use OwnDatabaseService, whose repository holds only what the test itself inserted, as the exact
 * whole-collection reads and counts require. The FindAllFromOrigin test uses the shared
 * AuditService instead, where a freshly generated origin id keeps other entries out of its result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using audit.Model;
using MongoDB.Bson;
using MongoDB.Driver;
using Xunit;

namespace audit_logs.Tests
{
    /// <summary>
    /// Classes in one xUnit collection share the fixture instance and do not run in parallel with
    /// each other.
    /// </summary>
    [Collection(StandInCollection.Name)]
    public class AuditLogRepositoryTests
    {
        private readonly MongoStandIn _standIn;

        public AuditLogRepositoryTests(MongoStandIn standIn)
        {
            _standIn = standIn;
        }

        /// <summary>
        /// A fixed UTC instant; entries placed just before, at and after it pin the purge boundary.
        /// </summary>
        private static readonly DateTime Cutoff = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        [Fact]
        public async Task DeleteBeforeDate_PurgesOlderEntriesAndKeepsOneAtTheCutoff()
        {
            var repository = _standIn.OwnDatabaseService().AuditLogRepository;
            await repository.InsertManyAsync(new List<AuditRecord>
            {
                MongoStandIn.Entry("old", Cutoff.AddMilliseconds(-1)),
                MongoStandIn.Entry("at", Cutoff),
                MongoStandIn.Entry("new", Cutoff.AddDays(1)),
            });

            // Only strictly earlier entries go: the one a millisecond before the cutoff is
            // removed, while the one exactly at it stays.
            await repository.DeleteBeforeDate(Cutoff);

            // Sorted because the order GetAllAuditRecordsAsync returns is not part of its contract
            // here.
            Assert.Equal(new[] { "at", "new" }, (await repository.GetAllAuditRecordsAsync()).Select(r => r.UserId).OrderBy(u => u));
        }

        [Fact]
        public async Task InsertBatch_CountsTheImportAndAnswersZeroWhenItFails()
        {
            var repository = _standIn.OwnDatabaseService().AuditLogRepository;
            var batch = new[] { MongoStandIn.Entry("a", Cutoff), MongoStandIn.Entry("b", Cutoff) };

            Assert.Equal(2, await repository.InsertBatch(batch));
            // batch[0] is already stored, so this insert hits a duplicate id and InsertBatch
            // answers 0 instead of throwing. Yet "c", placed ahead of the duplicate, shows up in
            // the final list, so it was stored.
            Assert.Equal(0, await repository.InsertBatch(new[] { MongoStandIn.Entry("c", Cutoff), batch[0] }));

            // Reinserting batch[1] and batch[0] neither throws nor adds second copies, and "e" is
            // stored although a duplicate precedes it. That leaves exactly a, b, c, d, e.
            await repository.InsertOneAsync(batch[1]);
            await repository.InsertOneAsync(MongoStandIn.Entry("d", Cutoff));
            await repository.InsertManyAsync(new List<AuditRecord> { batch[0], MongoStandIn.Entry("e", Cutoff) });
            Assert.Equal(new[] { "a", "b", "c", "d", "e" }, (await repository.GetAllAuditRecordsAsync()).Select(r => r.UserId).OrderBy(u => u));
        }

        [Fact]
        public async Task FindAllFromOrigin_ReturnsTheWholeHistoryOfOneRecord()
        {
            var repository = _standIn.AuditService().AuditLogRepository;
            // RecordId holds the string form of this ObjectId, and FindAllFromOrigin matches
            // entries by that string.
            var origin = ObjectId.GenerateNewId();
            await repository.InsertManyAsync(new List<AuditRecord>
            {
                MongoStandIn.Entry("first", Cutoff, recordId: origin.ToString()),
                MongoStandIn.Entry("second", Cutoff.AddDays(1), recordId: origin.ToString()),
                MongoStandIn.Entry("other", Cutoff, recordId: ObjectId.GenerateNewId().ToString()),
            });

            var history = await repository.FindAllFromOrigin(origin);

            Assert.Equal(new[] { "first", "second" }, history.Select(r => r.UserId).OrderBy(u => u));
        }

        [Fact]
        public async Task FindRecordByIdAsyncAndGetAllAuditRecordsAsync_ReadEntriesBack()
        {
            var repository = _standIn.OwnDatabaseService().AuditLogRepository;
            var entries = new List<AuditRecord> { MongoStandIn.Entry("a", Cutoff), MongoStandIn.Entry("b", Cutoff) };
            await repository.InsertManyAsync(entries);

            Assert.Equal("b", (await repository.FindRecordByIdAsync(entries[1].Id)).UserId);
            // An id that was never stored gives null rather than an exception.
            Assert.Null(await repository.FindRecordByIdAsync(ObjectId.GenerateNewId()));
            Assert.Equal(new[] { entries[0].Id, entries[1].Id }, (await repository.GetAllAuditRecordsAsync()).Select(r => r.Id).OrderBy(i => i));
        }

        [Fact]
        public async Task UpdateOneAsyncAndDeleteAsync_ReplaceUpsertAndRemoveEntries()
        {
            var repository = _standIn.OwnDatabaseService().AuditLogRepository;
            var entry = MongoStandIn.Entry("before", Cutoff);
            await repository.InsertOneAsync(entry);

            // The entry is changed in memory only; UpdateOneAsync replaces the whole stored
            // document, so the emptied Changes list is persisted too.
            entry.UserId = "after";
            entry.Changes.Clear();
            await repository.UpdateOneAsync(entry.Id, entry);
            var upserted = MongoStandIn.Entry("upserted", Cutoff);
            upserted.Id = ObjectId.GenerateNewId();
            // This id was never inserted, so UpdateOneAsync upserts a new document.
            await repository.UpdateOneAsync(upserted.Id, upserted);

            var replaced = await repository.FindRecordByIdAsync(entry.Id);
            Assert.Equal(("after", 0), (replaced.UserId, replaced.Changes.Count));
            Assert.Equal("upserted", (await repository.FindRecordByIdAsync(upserted.Id)).UserId);

            // DeleteAsync returns the removed document, and a second delete of the same id returns
            // null.
            var deleted = await repository.DeleteAsync(entry.Id);
            Assert.Equal("after", deleted.UserId);
            Assert.Null(await repository.FindRecordByIdAsync(entry.Id));
            Assert.Null(await repository.DeleteAsync(entry.Id));
        }

        [Fact]
        public async Task GetPaginatedAsyncAndCountDocumentsAsync_PageAndCountWithAnyFilterAndSort()
        {
            var repository = _standIn.OwnDatabaseService().AuditLogRepository;
            // Five entries u0..u4, one hour apart. Even indexes (u0, u2, u4) get entity type
            // "Even", the rest "Odd".
            await repository.InsertManyAsync(Enumerable.Range(0, 5).Select(i => MongoStandIn.Entry("u" + i, Cutoff.AddHours(i), entityType: i % 2 == 0 ? "Even" : "Odd")).ToList());
            var even = Builders<AuditRecord>.Filter.Eq(r => r.EntityType, "Even");

            // Ascending by user, the evens are u0, u2, u4; page 2 of size 2 skips two and leaves
            // only u4.
            var page = await repository.GetPaginatedAsync(2, 2, even, Builders<AuditRecord>.Sort.Ascending(r => r.UserId));

            Assert.Equal("u4", Assert.Single(page).UserId);
            Assert.Equal(3, await repository.CountDocumentsAsync(even));
            Assert.Equal(5, await repository.CountDocumentsAsync());
            // Without a filter and sorted newest first, page 1 holds u4 (hour 4) then u3.
            Assert.Equal(new[] { "u4", "u3" }, (await repository.GetPaginatedAsync(1, 2, sort: Builders<AuditRecord>.Sort.Descending(r => r.ActionTime))).Select(r => r.UserId));
        }
    }
}
