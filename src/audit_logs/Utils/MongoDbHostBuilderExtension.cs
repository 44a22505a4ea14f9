/*
 * Holds process-wide MongoDB state. GetMongoDB creates one MongoClient and database on its first
 * call and returns that same instance afterwards, ignoring the settings given on later calls.
 * UseMongo registers serialisation conventions while the host is configured; they apply to every
 * type but only to class maps built after registration, so it must run before the first document
 * is mapped.
 */
using audit_logs.Models.AppSettings;
using MongoDB.Bson.Serialization.Conventions;
using MongoDB.Driver;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using System;

namespace audit_logs.Utils
{
    public static class MongoDbHostBuilderExtension
    {
        private static MongoClient _mongoClient;
        private static IMongoDatabase _mongoDb;
        public static IHostBuilder UseMongo(this IHostBuilder hostBuilder)
        {
            ConfigureMongoDbConventions();
            return hostBuilder;
        }

        public static IMongoDatabase GetMongoDB(IOptions<MongoDbSettingsAudit> dbSettings)
        {
            if (_mongoDb is not null) return _mongoDb;

            _mongoDb = ConfigureMongoDbConnection(dbSettings);
            return _mongoDb;
        }

        private static IMongoDatabase ConfigureMongoDbConnection(IOptions<MongoDbSettingsAudit> dbSettings)
        {

            var mongoDbConnectionString = dbSettings.Value.ConnectionString;
            var mongoDbName = dbSettings.Value.DatabaseName;

            // An empty connection string or database name throws on the first GetMongoDB call.
            if (string.IsNullOrEmpty(mongoDbConnectionString) || string.IsNullOrEmpty(mongoDbName))
                throw new Exception("DataBase connection string and name is requiered");

            _mongoClient = new MongoClient(mongoDbConnectionString);
            return _mongoClient.GetDatabase(mongoDbName);
        }

        public static void ConfigureMongoDbConventions()
        {
            // Extra fields in stored documents are skipped instead of failing deserialisation, and
            // properties without an explicit BsonElement name are written in camelCase.
            var pack = new ConventionPack
            {
                new IgnoreExtraElementsConvention(true),
                new CamelCaseElementNameConvention()
            };
            ConventionRegistry.Register("Ignore Extra Elements Convention", pack, t => true);
            ConventionRegistry.Register("Camel Case Convention", pack, t => true);
        }
    }
}
