/*
 * Declares the audit service's writes, searches and copy helpers. An entry is written from a
 * finished AuditRecord, from a user's claims plus two object states, or from caller-supplied
 * AuditLogData. Both searches return a PaginatedLogsResultDto of DTOs, and the repository is
 * exposed for direct queries.
 */
using System.Security.Claims;
using System.Threading.Tasks;
using audit.Model;
using audit_logs.Models;
using audit_logs.Models.DTO;
using audit_logs.Repositories.Interfaces;

namespace audit_logs.Services.Interfaces
{
    /// <summary>
    /// Records, searches and copies audit entries; registered by AddAuditServices.
    /// </summary>
    public interface IAuditService
    {
        IAuditRecordRepository AuditLogRepository { get; }

        Task RecordAuditAsync(AuditRecord auditRecord);

        /// <summary>
        /// A null dataOriginal means create, a null dataModified means delete, and two states mean
        /// update.
        /// </summary>
        Task CreateAuditLogAsync(ClaimsPrincipal user, object dataOriginal, object dataModified, string reason);

        Task CreateAuditLogAsync(AuditLogData auditLogData);

        Task<PaginatedLogsResultDto<AuditRecordDto>> GetAuditLogsBySpecificFilterAsync(SpecificAuditLogFilterDto filterDto);

        Task<PaginatedLogsResultDto<AuditRecordDto>> GetAuditLogsMatchingTextOrDateAsync(AuditLogTextOrDateSearchDTO filtertTextOrDateDto);

        Task<T> DeepCopyAsync<T>(T source);

        Task<T> JsonDeepCopyAsync<T>(T source);
    }
}
