/*
 * Generic base for MongoDB repositories: a subclass supplies the collection name and may override
 * CreateIndexes, and every data method goes through the lazily resolved Collection property. The
 * database handle comes either from the shared static connection in MongoDbHostBuilderExtension or
 * directly from the caller. Most write, delete and read methods catch every exception, log it
 * through Serilog and return nothing, default or an empty sequence. A failure therefore reaches
 * the caller only as a log entry, except in CountDocumentsAsync, which lets exceptions propagate.
 */
using audit_logs.Models.AppSettings;
using audit_logs.Repositories.Interfaces;
using audit_logs.Utils;
using Microsoft.Extensions.Options;
using MongoDB.Bson;
using MongoDB.Driver;
using Serilog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace audit.Repositories;
public abstract class MongoRepository<T> : IMongoRepository<T>
{
    protected readonly IMongoDatabase _db;
    /// <summary>
    /// Null until the first read of Collection, or until something is assigned through its setter.
    /// </summary>
    protected IMongoCollection<T> _collection;
    public abstract string GetCollectionName();
    protected MongoRepository(IOptions<MongoDbSettingsAudit> dbSettings)
    {
        // All repositories built this way share one cached IMongoDatabase, whatever settings later
        // instances pass.
        _db = MongoDbHostBuilderExtension.GetMongoDB(dbSettings);
    }

    // for unit tests
    protected MongoRepository(IMongoDatabase database)
    {
        _db = database;
    }
   
    public IMongoCollection<T> Collection
    {
        get
        {
            // On first access the collection is created on the server if CollectionExists reports
            // it missing, then fetched and given indexes. Later accesses reuse the cached handle.
            if (_collection is null)
            {
                var collectionName = GetCollectionName();

                // Check if the collection exists and create it if it doesn't
                if (!CollectionExists(collectionName))
                {
                    _db.CreateCollection(collectionName);
                }

                // After ensuring the collection exists, retrieve it
                _collection = _db.GetCollection<T>(collectionName);
                CreateIndexes();
            }
            return _collection;
        }
        set
        {
            // Assigning here skips the existence check and CreateIndexes, since the getter only
            // runs those while the field is null.
            _collection = value;
        }
    }

    /// <summary>
    /// The default does nothing; subclasses override it to build indexes, and it is invoked on the
    /// first access to Collection.
    /// </summary>
    public virtual Task CreateIndexes()
    {
        return Task.CompletedTask;
    }

    public async virtual Task InsertOneAsync(T obj)
    {
        try
        {
            await Collection.InsertOneAsync(obj);
        }
        catch (Exception ex)
        {
            Log.Error("An error occurred: {ExMessage}", ex.Message);
        }
    }
   
    public virtual async Task InsertManyAsync(List<T> obj)
    {
        try
        {
            // An unordered insert lets the server keep inserting the remaining documents after one
            // fails; the resulting exception is still caught and logged below.
            var opts = new InsertManyOptions() { IsOrdered = false };
            await Collection.InsertManyAsync(obj, opts);
        }
        catch (Exception ex)
        {
            Log.Error("An error occurred: {ExMessage}", ex.Message);
        }
    }

    public async Task UpdateOneAsync(ObjectId id, T obj)
    {
        try
        {
            var filter = Builders<T>.Filter.Eq("_id", id);
            // Replaces the whole document whose _id matches; with upsert, a missing id inserts obj
            // instead.
            await Collection.ReplaceOneAsync(filter, obj, new ReplaceOptions { IsUpsert = true });
        }
        catch (Exception ex)
        {
            Log.Error("Error updating id: {Id}. Exception:{Ex}, stackTrace: {Trace}", id.ToString(), ex.Message, ex.StackTrace);
        }
    }

    protected async Task UpdateManyObjectIdAsync(string nameId, ObjectId id, ObjectId oldId)
    {
        try
        {
            // Repoints every document whose field nameId holds oldId to id, in one multi-document
            // update.
            var update = Builders<T>.Update.Set(nameId, id);
            var filter = Builders<T>.Filter.Eq(nameId, oldId);
            await Collection.UpdateManyAsync(filter, update);
        }
        catch (Exception ex)
        {
            Log.Error("An error occurred: {ExMessage}", ex.Message);
        }
    }

   
    public async Task<T> DeleteAsync(ObjectId id)
    {

        try
        {
            var filter = Builders<T>.Filter.Eq("_id", id);
            // Returns the removed document, or default when no document has that id.
            return await Collection.FindOneAndDeleteAsync(filter);
        }
        catch (Exception ex)
        {
            Log.Error("An error occurred: {ExMessage}", ex.Message);
            return default;
        }

    }
    protected async Task<T> DeleteAsync(string id)
    {

        try
        {
            // Matches only documents whose _id is stored as a string, since BSON equality compares
            // type as well as value.
            var filter = Builders<T>.Filter.Eq("_id", id);
            return await Collection.FindOneAndDeleteAsync(filter);
        }
        catch (Exception ex)
        {
            Log.Error("An error occurred: {ExMessage}", ex.Message);
            return default;
        }

    }
    private bool CollectionExists(string collectionName)
    {
        try
        {
            var filter = new BsonDocument("name", collectionName);
            var options = new ListCollectionNamesOptions { Filter = filter };
            return _db.ListCollectionNames(options).Any();
        }
        catch (Exception ex)
        {
            Log.Error("An error occurred: {ExMessage}", ex.Message);
            // A failed lookup counts as missing, so the Collection getter then tries to create the
            // collection.
            return false;
        }
    }

    public async Task<IEnumerable<T>> GetPaginatedAsync(int pageNumber, int pageSize, FilterDefinition<T> filter = null, SortDefinition<T> sort = null)
    {
        if (pageNumber <= 0)
            throw new ArgumentException("Page number must be greater than 0.", nameof(pageNumber));

        if (pageSize <= 0)
            throw new ArgumentException("Page size must be greater than 0.", nameof(pageSize));

        if (filter is null)
            filter = FilterDefinition<T>.Empty;

        try
        {
            // Pages are 1-based: page 3 with size 20 skips 40 documents and returns at most 20.
            return await Collection.Find(filter).Skip((pageNumber - 1) * pageSize).Sort(sort).Limit(pageSize).ToListAsync();
        }
        catch (Exception ex)
        {
            Log.Error("Error retrieving paginated data: {ExMessage}", ex.Message);
            return Enumerable.Empty<T>();
        }
    }

    public async Task<long> CountDocumentsAsync(FilterDefinition<T> filter = null)
    {
        if (filter is null)
        {
            filter = FilterDefinition<T>.Empty;
        }

        // No try/catch here, so driver errors reach the caller.
        return await Collection.CountDocumentsAsync(filter);
    }
}
