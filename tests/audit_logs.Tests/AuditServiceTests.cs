/*
 * Exercises AuditService through the shared MongoStandIn fixture's host services and database. All
 * tests write to one database, so each marks its entries with a Unique value and filters its reads
 * by it. Entries go in through RecordAuditAsync or are built by CreateAuditLogAsync. They come
 * back through the repository or the two paged searches, whose counts, page numbers and
 * newest-first order are checked.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using audit.Model;
using audit_logs.Models;
using audit_logs.Models.AppSettings;
using audit_logs.Models.DTO;
using audit_logs.Services;
using audit_logs.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using MongoDB.Bson;
using MongoDB.Driver;
using Xunit;

namespace audit_logs.Tests
{
    [Collection(StandInCollection.Name)]
    public class AuditServiceTests
    {
        private readonly MongoStandIn _standIn;

        public AuditServiceTests(MongoStandIn standIn)
        {
            _standIn = standIn;
        }

        /// <summary>
        /// With an ObjectId Id, the entry's RecordId is that id's string, which FindAllFromOrigin
        /// then matches.
        /// </summary>
        public class Invoice
        {
            public ObjectId Id { get; set; }
            public string Number { get; set; }
            public decimal Total { get; set; }
        }

        /// <summary>
        /// With a string Id, the value is used as the RecordId unchanged.
        /// </summary>
        public class Note
        {
            public string Id { get; set; }
            public string Text { get; set; }
        }

        /// <summary>
        /// With no claims, the identity has no Name, so the user fields fall back to their default.
        /// </summary>
        private static ClaimsPrincipal User(params Claim[] claims) => new ClaimsPrincipal(new ClaimsIdentity(claims, "test"));

        /// <summary>
        /// A prefix plus 32 hex digits, so one test's filters never reach another test's entries.
        /// </summary>
        private static string Unique(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N");

        [Fact]
        public async Task AddAuditServices_BindsTheSettingsAndRegistersServicesThatReachTheDatabase()
        {
            // The settings come from the fixture's configuration, bound by AddAuditServices.
            var settings = _standIn.Services.GetRequiredService<IOptions<MongoDbSettingsAudit>>().Value;
            Assert.Equal((_standIn.ConnectionString, "audit_tests"), (settings.ConnectionString, settings.DatabaseName));
            Assert.IsType<DeepCopyService>(_standIn.Services.CreateScope().ServiceProvider.GetRequiredService<IDeepCopyService>());

            var service = _standIn.AuditService();
            var entry = MongoStandIn.Entry(Unique("host"), DateTime.UtcNow);
            await service.RecordAuditAsync(entry);

            // The ?. makes a missing entry fail the equality rather than throw a
            // NullReferenceException.
            Assert.Equal(entry.UserId, (await _standIn.AuditService().AuditLogRepository.FindRecordByIdAsync(entry.Id))?.UserId);
        }

        [Fact]
        public async Task RecordAuditAsync_StoresTheEntryAsGiven()
        {
            var service = _standIn.AuditService();
            // The 890-millisecond time checks that the rendering of the stored entry matches the
            // one given.
            var entry = MongoStandIn.Entry(Unique("record"), new DateTime(2026, 3, 4, 5, 6, 7, 890, DateTimeKind.Utc));

            await service.RecordAuditAsync(entry);

            var stored = await service.AuditLogRepository.FindRecordByIdAsync(entry.Id);
            // RecordAuditAsync leaves a non-empty id on the given object, which the lookup above
            // relies on.
            Assert.NotEqual(ObjectId.Empty, entry.Id);
            Assert.Equal(entry.ToString(), stored.ToString());
            // The first change's old value keeps its BSON double type through the round trip.
            Assert.Equal(BsonType.Double, stored.Changes[0].OldValue.BsonType);
        }

        [Fact]
        public async Task RecordAuditAsync_DropsAnEntryWithABlankField()
        {
            var service = _standIn.AuditService();
            var reason = Unique("blank");
            // Each lambda blanks one required part: whitespace, an empty string, null, a tab, a
            // null Changes list or a blank IP.
            Action<AuditRecord>[] blanks =
            {
                r => r.EntityType = " ",
                r => r.RecordId = "",
                r => r.UserId = null,
                r => r.ActionType = "\t",
                r => r.Changes = null,
                r => r.UserIpAddress = " ",
            };

            // A null entry is dropped too, without throwing.
            await service.RecordAuditAsync(null);
            foreach (var blank in blanks)
            {
                var entry = MongoStandIn.Entry("user", DateTime.UtcNow);
                // A shared reason marks every attempt, so a single count covers all six.
                entry.Reason = reason;
                blank(entry);
                await service.RecordAuditAsync(entry);
            }

            Assert.Equal(0, await service.AuditLogRepository.CountDocumentsAsync(Builders<AuditRecord>.Filter.Eq(r => r.Reason, reason)));
        }

        [Fact]
        public async Task CreateAuditLogAsync_LogsAChangeBySignedInUser()
        {
            var service = _standIn.AuditService();
            var userId = Unique("claims");
            var original = new Invoice { Id = ObjectId.GenerateNewId(), Number = "A-1", Total = 10m };
            var modified = new Invoice { Id = original.Id, Number = "A-1", Total = 12.5m };

            // The Name claim becomes UserId and the "IpAddress" claim becomes UserIpAddress.
            await service.CreateAuditLogAsync(User(new Claim(ClaimTypes.Name, userId), new Claim("IpAddress", "10.1.2.3")), original, modified, "price fix");

            var stored = Assert.Single(await service.AuditLogRepository.FindAllFromOrigin(original.Id));
            Assert.Equal(("Invoice", userId, "10.1.2.3", "update", "price fix"), (stored.EntityType, stored.UserId, stored.UserIpAddress, stored.ActionType, stored.Reason));
            var change = Assert.Single(stored.Changes);
            // Only Total differs, so Id and Number add no change; 10 -> 12.5 is read back as
            // doubles.
            Assert.Equal(("Total", 10.0, 12.5), (change.Field, change.OldValue.ToDouble(), change.NewValue.ToDouble()));
        }

        [Fact]
        public async Task CreateAuditLogAsync_ChoosesCreateUpdateOrDeleteAndTakesAStringId()
        {
            var service = _standIn.AuditService();
            var userId = Unique("actions");
            var user = User(new Claim(ClaimTypes.Name, userId));
            var before = new Note { Id = Unique("note"), Text = "a" };
            var after = new Note { Id = before.Id, Text = "b" };

            // A null original gives create, two states give update, and a null modified gives
            // delete.
            await service.CreateAuditLogAsync(user, null, before, "r");
            await service.CreateAuditLogAsync(user, before, after, "r");
            await service.CreateAuditLogAsync(user, after, null, "r");

            var page = await service.GetAuditLogsBySpecificFilterAsync(new SpecificAuditLogFilterDto { userId = userId, recordId = before.Id });
            // Sorted by name, since the three writes may land too close together for time order to
            // be stable.
            Assert.Equal(new[] { "create", "delete", "update" }, page.Records.Select(r => r.ActionType).OrderBy(a => a));
            Assert.All(page.Records, r => Assert.Equal("Note", r.EntityType));
            var created = page.Records.Single(r => r.ActionType == "create");
            // A create records every field of the new object as a change.
            Assert.Equal(new[] { "Id", "Text" }, created.Changes.Select(c => c.Field).OrderBy(f => f));
        }

        [Fact]
        public async Task CreateAuditLogAsync_NamesAnonymousTypesAndDefaultsMissingClaimsAndReason()
        {
            var service = _standIn.AuditService();
            var id = Unique("anon");

            // With no claims and an empty reason, UserId, UserIpAddress and Reason all become "Not
            // specified"; an anonymous type's entity type is "AnonymousType".
            await service.CreateAuditLogAsync(User(), new { Id = id, Size = 1 }, new { Id = id, Size = 2 }, "");

            var stored = (await service.AuditLogRepository.GetPaginatedAsync(1, 10, Builders<AuditRecord>.Filter.Eq(r => r.RecordId, id))).Single();
            Assert.Equal(("AnonymousType", "Not specified", "Not specified", "Not specified"), (stored.EntityType, stored.UserId, stored.UserIpAddress, stored.Reason));
        }

        [Fact]
        public async Task CreateAuditLogAsync_StoresObjectsWithAnotherIdTypeOrNoId()
        {
            var service = _standIn.AuditService();
            var user = User(new Claim(ClaimTypes.Name, Unique("ids")));
            var guid = Guid.NewGuid();

            // A Guid Id becomes its string as RecordId; an object without Id gets "Not specified".
            await service.CreateAuditLogAsync(user, null, new { Id = guid, Size = 1 }, "");
            await service.CreateAuditLogAsync(user, new { Size = 1 }, null, "");

            var page = await service.GetAuditLogsBySpecificFilterAsync(new SpecificAuditLogFilterDto { userId = user.Identity.Name });
            // strict equivalence of the sets, ignoring order.
            Assert.Equivalent(new[] { "Not specified", guid.ToString() }, page.Records.Select(r => r.RecordId), strict: true);
        }

        [Fact]
        public async Task CreateAuditLogAsync_LogsCallerSuppliedData()
        {
            var service = _standIn.AuditService();
            // OriginalJson may be an object and ModifiedJson JSON text; both are compared as JSON.
            var data = new AuditLogData
            {
                EntityType = "Customer",
                RecordId = Unique("customer"),
                UserId = Unique("data"),
                ActionType = "update",
                Reason = "moved",
                ActionTime = new DateTime(2026, 5, 6, 7, 8, 9, DateTimeKind.Utc),
                OriginalJson = new { City = "Oslo", Floor = 2 },
                ModifiedJson = "{\"City\":\"Bergen\",\"Floor\":2}",
                UserIpAddress = "::1",
            };

            await service.CreateAuditLogAsync(data);

            var stored = (await service.AuditLogRepository.GetPaginatedAsync(1, 10, Builders<AuditRecord>.Filter.Eq(r => r.UserId, data.UserId))).Single();
            Assert.Equal((data.RecordId, data.ActionTime, "moved", "::1"), (stored.RecordId, stored.ActionTime, stored.Reason, stored.UserIpAddress));
            var change = Assert.Single(stored.Changes);
            // Floor is 2 on both sides, so City is the only change.
            Assert.Equal(("City", "Oslo", "Bergen"), (change.Field, change.OldValue.AsString, change.NewValue.AsString));
            // A null AuditLogData throws ArgumentNullException instead of being dropped silently.
            await Assert.ThrowsAsync<ArgumentNullException>(() => service.CreateAuditLogAsync((AuditLogData)null));
        }

        [Fact]
        public async Task GetAuditLogsBySpecificFilterAsync_AndsTheCriteriaKeepsBothBoundsAndPagesNewestFirst()
        {
            var service = _standIn.AuditService();
            var userId = Unique("specific");
            var t = new DateTime(2026, 7, 1, 12, 0, 0, DateTimeKind.Utc);
            // Five entries an hour apart; the two extra entries at hour 2 each differ from the
            // filter in entity type or record id.
            foreach (var hour in new[] { 0, 1, 2, 3, 4 })
            {
                await service.RecordAuditAsync(MongoStandIn.Entry(userId, t.AddHours(hour)));
            }
            await service.RecordAuditAsync(MongoStandIn.Entry(userId, t.AddHours(2), entityType: "Other"));
            await service.RecordAuditAsync(MongoStandIn.Entry(userId, t.AddHours(2), recordId: "r2"));

            // Every criterion must hold, and both bounds are inclusive, so hours 1, 2 and 3 match:
            // three entries.
            var filter = new SpecificAuditLogFilterDto { userId = userId, recordId = "r1", entityType = "Order", startDate = t.AddHours(1), endDate = t.AddHours(3), pageSize = 2 };
            var first = await service.GetAuditLogsBySpecificFilterAsync(filter);
            filter.pageNumber = 2;
            var second = await service.GetAuditLogsBySpecificFilterAsync(filter);

            // With three records and pageSize 2, TotalPages is 2, and the first call returns page
            // 1 by default.
            Assert.Equal((3, 2, 1, 2), ((int)first.TotalRecords, first.TotalPages, first.CurrentPage, first.PageSize));
            // Newest first across pages: hours 3 and 2, then hour 1.
            Assert.Equal(new[] { t.AddHours(3), t.AddHours(2), t.AddHours(1) }, first.Records.Concat(second.Records).Select(r => r.ActionTime));
            // actionTime on its own matches that exact instant only.
            var exact = await service.GetAuditLogsBySpecificFilterAsync(new SpecificAuditLogFilterDto { userId = userId, actionTime = t.AddHours(4) });
            Assert.Equal(t.AddHours(4), Assert.Single(exact.Records).ActionTime);
        }

        [Fact]
        public async Task GetAuditLogsMatchingTextOrDateAsync_MatchesTextLiterallyInAnyCaseWithinTheDates()
        {
            var service = _standIn.AuditService();
            var id = Guid.NewGuid().ToString("N");
            var t = new DateTime(2026, 8, 1, 9, 0, 0, DateTimeKind.Utc);
            await service.RecordAuditAsync(MongoStandIn.Entry("Dot.Case-" + id, t));
            await service.RecordAuditAsync(MongoStandIn.Entry("Dot.Case-" + id, t.AddDays(1)));
            // The X sits where the dot was, so this entry matches only if the dot is taken as a
            // regex wildcard.
            await service.RecordAuditAsync(MongoStandIn.Entry("DotXCase-" + id, t));
            // This entry matches through its entity type, not its user.
            await service.RecordAuditAsync(MongoStandIn.Entry("someone", t, entityType: "ENTITY-" + id));

            // The lowercase text still matches the mixed-case user, while "DotXCase" is not
            // returned, so the dot is taken literally.
            var literal = await service.GetAuditLogsMatchingTextOrDateAsync(new AuditLogTextOrDateSearchDTO { searchText = "dot.case-" + id });
            Assert.Equal(new[] { t.AddDays(1), t }, literal.Records.Select(r => r.ActionTime));
            Assert.All(literal.Records, r => Assert.Equal("Dot.Case-" + id, r.UserId));

            // With both dates given, actionTime does not narrow the result. Both bounds equal t,
            // so the three entries at t match and the next day's drops out.
            var ranged = await service.GetAuditLogsMatchingTextOrDateAsync(new AuditLogTextOrDateSearchDTO { searchText = id, startDate = t, endDate = t, actionTime = t.AddDays(1) });
            Assert.Equal(3, ranged.TotalRecords);
            Assert.All(ranged.Records, r => Assert.Equal(t, r.ActionTime));

            // Without dates, actionTime picks the exact instant: only the next-day entry.
            var exact = await service.GetAuditLogsMatchingTextOrDateAsync(new AuditLogTextOrDateSearchDTO { searchText = id, actionTime = t.AddDays(1) });
            Assert.Equal("Dot.Case-" + id, Assert.Single(exact.Records).UserId);

            var none = await service.GetAuditLogsMatchingTextOrDateAsync(new AuditLogTextOrDateSearchDTO { searchText = "no such " + id });
            // No match gives zero records and zero pages.
            Assert.Equal((0, 0), ((int)none.TotalRecords, none.TotalPages));
        }
    }
}
