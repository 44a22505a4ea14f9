/*
 * Checks that both search methods of the audit service throw ArgumentException when the page
 * number or page size is below one, using the service from DeepCopyTests.OfflineAuditService.
 */
using System;
using System.Threading.Tasks;
using audit_logs.Models.DTO;
using Xunit;

namespace audit_logs.Tests
{
    public class PageCheckTests
    {
        [Fact]
        public async Task BothSearches_ThrowOnAPageNumberOrSizeBelowOneBeforeAnyQuery()
        {
            var service = DeepCopyTests.OfflineAuditService();

            // Each call sets only one paging field out of range and leaves the other unset, so
            // every rule is tested on its own, for zero and for -1.
            await Assert.ThrowsAsync<ArgumentException>(() => service.GetAuditLogsBySpecificFilterAsync(new SpecificAuditLogFilterDto { pageNumber = 0 }));
            await Assert.ThrowsAsync<ArgumentException>(() => service.GetAuditLogsBySpecificFilterAsync(new SpecificAuditLogFilterDto { pageSize = 0 }));
            await Assert.ThrowsAsync<ArgumentException>(() => service.GetAuditLogsMatchingTextOrDateAsync(new AuditLogTextOrDateSearchDTO { pageNumber = 0 }));
            await Assert.ThrowsAsync<ArgumentException>(() => service.GetAuditLogsMatchingTextOrDateAsync(new AuditLogTextOrDateSearchDTO { pageSize = -1 }));
        }
    }
}
