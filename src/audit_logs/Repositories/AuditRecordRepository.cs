using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using audit.Model;
using audit.Repositories;
using audit_logs.Repositories.Interfaces;
using MongoDB.Bson;
using MongoDB.Driver;
using Microsoft.Extensions.Options;
using audit_logs.Models.AppSettings;

namespace audit_logs.Repositories
{
    /// <summary>
    /// Stores entries in the "audit_records" collection of whichever database the base repository
    /// resolves.
    /// </summary>
    public class AuditRecordRepository : MongoRepository<AuditRecord>, IAuditRecordRepository
    {
        public AuditRecordRepository(IMongoDatabase database)
            : base(database) { }

        public AuditRecordRepository(IOptions<MongoDbSettingsAudit> dbSettings)
        : base(dbSettings) { }

        public override string GetCollectionName()
        {
            return "audit_records";
        }
        #region Additional Functions

        /// <summary>
        /// Asynchronously deletes audit records from the collection that occurred before the specified date.
        /// </summary>
        /// <remarks>This method performs a delete operation on records with an ActionTime earlier than the
        /// given date. The operation is performed asynchronously and does not return a result or indicate the number of
        /// records deleted.</remarks>
        /// <param name="date">The cutoff date and time. All audit records with an action time earlier than this value will be deleted.</param>
        public async Task DeleteBeforeDate(DateTime date)
        {
            // Strictly earlier: a record stamped exactly at the cutoff is kept.
            var filter = Builders<AuditRecord>.Filter.Lt(ar => ar.ActionTime, date);
            await Collection.DeleteManyAsync(filter);
        }

        /// <summary>
        /// Asynchronously inserts a batch of audit records into the collection.
        /// </summary>
        /// <remarks>If an error occurs during the insertion process, the method returns zero.</remarks>
        /// <param name="auditRecords">The collection of audit records to insert. Cannot be null or empty.</param>
        /// <returns>The number of audit records successfully inserted. Returns 0 if an error occurs.</returns>
        public async Task<long> InsertBatch(IEnumerable<AuditRecord> auditRecords)
        {
            // Any exception, including a partial insert failure, returns 0. Records already
            // written are not reported.
            try
            {
                await Collection.InsertManyAsync(auditRecords);
                // Enumerates the input a second time to count it. The count is the input size, not
                // a number confirmed by the server.
                return auditRecords.Count();
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Asynchronously retrieves all audit records originating from the specified origin.
        /// </summary>
        /// <param name="originId">The unique identifier of the origin for which to retrieve associated audit records. Cannot be null or
        /// empty.</param>
        /// <returns>A list of audit records associated with the specified origin. The list is empty if no records are found.</returns>
        public async Task<List<AuditRecord>> FindAllFromOrigin(ObjectId originId)
        {
            // Matches on the text form of the ObjectId. Records whose RecordId came from a string
            // Id only match if that string is the same hex text.
            var filter = Builders<AuditRecord>.Filter.Eq(ar => ar.RecordId, originId.ToString());

            return await Collection.Find(filter).ToListAsync();
        }

        /// <summary>
        /// Asynchronously retrieves an audit record with the specified unique identifier.
        /// </summary>
        /// <param name="id">The unique identifier of the audit record to retrieve. Cannot be null or empty.</param>
        /// <returns>The audit record matching the specified identifier, or null if no record is found.</returns>
        public async Task<AuditRecord?> FindRecordByIdAsync(ObjectId id)
        {
            // Looks up the audit entry's own Id, not the audited record's id.
            var filter = Builders<AuditRecord>.Filter.Eq(ar => ar.Id, id);

            return await Collection.Find(filter).FirstOrDefaultAsync();
        }
        #endregion

        #region Extra methods
        /// <summary>
        /// Asynchronously retrieves all audit records from the collection.
        /// </summary>
        /// <returns>A list containing all audit records. The list is empty if no records are found.</returns>
        public async Task<List<AuditRecord>> GetAllAuditRecordsAsync()
        {
            // Loads the whole collection into memory with no paging.
            return await Collection.Find(Builders<AuditRecord>.Filter.Empty).ToListAsync();
        }
        #endregion
    }
}
