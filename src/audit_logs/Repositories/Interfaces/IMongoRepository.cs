/*
 * Declares the generic insert, replace, delete, paging and counting calls over one MongoDB
 * collection of T. IAuditRecordRepository extends it with audit-specific queries.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;

namespace audit_logs.Repositories.Interfaces
{
    /// <summary>
    /// The operations of one MongoDB collection, as MongoRepository offers them.
    /// </summary>
    public interface IMongoRepository<T>
    {
        Task InsertOneAsync(T obj);

        Task InsertManyAsync(List<T> obj);

        Task UpdateOneAsync(ObjectId id, T obj);

        Task<T> DeleteAsync(ObjectId id);

        /// <summary>
        /// pageNumber counts from 1: page 2 of size 2 over three matches yields one entry.
        /// </summary>
        Task<IEnumerable<T>> GetPaginatedAsync(int pageNumber, int pageSize, FilterDefinition<T> filter = null, SortDefinition<T> sort = null);

        Task<long> CountDocumentsAsync(FilterDefinition<T> filter = null);
    }
}
