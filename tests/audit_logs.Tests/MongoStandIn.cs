/*
 * Gives the tests a real-protocol MongoDB endpoint by running the Node script
 * stubs/mongod/server.js on a free loopback port and waiting for its first output line to report
 * "listening". It then points an in-memory configuration at that port and registers the library's
 * services with AddAuditServices, as a host would. Tests get services from the shared provider,
 * one per new scope, or build one over a database of their own. xUnit creates one instance per
 * collection and disposes it after the collection's last test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using audit.Model;
using audit_logs.Extensions;
using audit_logs.Services;
using audit_logs.Services.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using MongoDB.Driver;
using Xunit;

namespace audit_logs.Tests
{
    /// <summary>
    /// Starts the MongoDB stand-in (stubs/mongod) on a free loopback port, joins the library to it as a
    /// host does, and ends it when the tests that share it finish.
    /// </summary>
    public sealed class MongoStandIn : IDisposable
    {
        private readonly Process _process;

        public string ConnectionString { get; }

        public IConfiguration Configuration { get; }

        public ServiceProvider Services { get; }

        public MongoStandIn()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // Walks up from the test output directory until stubs/mongod/server.js is found;
            // GetDirectoryName returns null at the file-system root, which ends the search with an
            // exception.
            var folder = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "stubs", "mongod", "server.js")))
            {
                folder = Path.GetDirectoryName(folder) ?? throw new InvalidOperationException("stubs/mongod/server.js not found");
            }
            // Standard output is redirected only so the readiness line below can be read; "node"
            // has to be found on the PATH.
            _process = Process.Start(new ProcessStartInfo("node", $"server.js {port}")
            {
                WorkingDirectory = Path.Combine(folder, "stubs", "mongod"),
                RedirectStandardOutput = true,
            });
            if (_process.StandardOutput.ReadLine()?.Contains("listening") != true)
            {
                throw new InvalidOperationException("The MongoDB stand-in did not start; run npm ci in stubs/mongod first.");
            }

            ConnectionString = $"mongodb://127.0.0.1:{port}";
            Configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["DatabaseConfigurationAudit:ConnectionString"] = ConnectionString,
                ["DatabaseConfigurationAudit:DatabaseName"] = "audit_tests",
            }).Build();
            // Built once, so every test in the collection shares this root provider and its
            // registrations.
            Services = new ServiceCollection().AddAuditServices(Configuration).BuildServiceProvider();
        }

        /// <summary>The IAuditService of a new scope, as a host hands it to a request.</summary>
        public IAuditService AuditService() =>
            Services.CreateScope().ServiceProvider.GetRequiredService<IAuditService>();

        /// <summary>A service over a database of the calling test's own.</summary>
        public AuditService OwnDatabaseService() =>
            new AuditService(new MongoClient(ConnectionString).GetDatabase("own_" + Guid.NewGuid().ToString("N")));

        /// <summary>
        /// Builds a sample record that varies only by user, time, entity type and record id; its
        /// single change holds a double old value and a mixed int/string BsonArray new value.
        /// </summary>
        public static AuditRecord Entry(string userId, DateTime actionTime, string entityType = "Order", string recordId = "r1") => new AuditRecord
        {
            EntityType = entityType,
            RecordId = recordId,
            UserId = userId,
            ActionType = "update",
            ActionTime = actionTime,
            Reason = "test",
            UserIpAddress = "127.0.0.1",
            Changes = new List<AuditRecord.Change>
            {
                new AuditRecord.Change { Field = "price", OldValue = 1.5, NewValue = new BsonArray { 2, "x" }, ValueType = "array" }
            }
        };

        /// <summary>
        /// The provider is disposed before the process is killed; Kill(true) ends the whole process
        /// tree, and Dispose then releases the handle.
        /// </summary>
        public void Dispose()
        {
            Services.Dispose();
            _process.Kill(true);
            _process.Dispose();
        }
    }

    /// <summary>
    /// Test classes marked with [Collection(StandInCollection.Name)] share one MongoStandIn.
    /// </summary>
    [CollectionDefinition(Name)]
    public class StandInCollection : ICollectionFixture<MongoStandIn>
    {
        /// <summary>
        /// Must match the name used in each [Collection] attribute, or those tests get no fixture.
        /// </summary>
        public const string Name = "MongoDB stand-in";
    }
}
