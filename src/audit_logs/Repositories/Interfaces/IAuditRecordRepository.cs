using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using audit.Model;
using MongoDB.Bson;

namespace audit_logs.Repositories.Interfaces
{
    /// <summary>
    /// The repository of audit entries that AuditService writes to and hands to its callers.
    /// </summary>
    public interface IAuditRecordRepository : IMongoRepository<AuditRecord>
    {
        Task DeleteBeforeDate(DateTime date);

        Task<long> InsertBatch(IEnumerable<AuditRecord> auditRecords);

        Task<List<AuditRecord>> FindAllFromOrigin(ObjectId originId);

        Task<AuditRecord?> FindRecordByIdAsync(ObjectId id);

        Task<List<AuditRecord>> GetAllAuditRecordsAsync();
    }
}
