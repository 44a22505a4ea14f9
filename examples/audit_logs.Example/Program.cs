// A host's part, and no more: joins the audit library to a generic host, logs a few changes and
// prints what the two searches read back from the database.
using System.Security.Claims;
using audit_logs.Extensions;
using audit_logs.Models;
using audit_logs.Models.DTO;
using audit_logs.Services.Interfaces;
using audit_logs.Utils;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

// The library reports a dropped entry only through Serilog's static Log.
Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();

using var host = Host.CreateDefaultBuilder(args)
    .UseContentRoot(AppContext.BaseDirectory)
    .UseMongo()
    .ConfigureServices((context, services) => services.AddAuditServices(context.Configuration))
    .Build();

// The service is resolved inside a scope so that it works whatever lifetime it is registered with.
// The scope is disposed when the program ends.
using var scope = host.Services.CreateScope();
var audit = scope.ServiceProvider.GetRequiredService<IAuditService>();

// Eight random hex digits, for example "3f9a0c12", make ids such as "lamp-3f9a0c12". They keep
// this run's entries and text search apart from earlier runs against the same database.
var tag = Guid.NewGuid().ToString("N")[..8];
// The Name claim becomes the entry's UserId and the "IpAddress" claim its UserIpAddress.
var user = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, "ann"), new Claim("IpAddress", "127.0.0.1") }, "example"));
var lamp = new Product { Id = $"lamp-{tag}", Name = "Lamp", Price = 20 };
var repriced = new Product { Id = lamp.Id, Name = "Lamp", Price = 25 };

// A null original gives "create", two states give "update" with Price 20 -> 25, and a null
// modified gives "delete".
await audit.CreateAuditLogAsync(user, null, lamp, "added to the catalogue");
await audit.CreateAuditLogAsync(user, lamp, repriced, "price rise");
await audit.CreateAuditLogAsync(user, repriced, null, "withdrawn");
// These fields are stored as given. Only the two JSON texts are compared, so City is the one
// change recorded.
await audit.CreateAuditLogAsync(new AuditLogData
{
    EntityType = "Customer",
    RecordId = $"customer-{tag}",
    UserId = "bob",
    ActionType = "update",
    Reason = "moved",
    ActionTime = DateTime.UtcNow,
    OriginalJson = "{\"City\":\"Oslo\",\"Floor\":2}",
    ModifiedJson = "{\"City\":\"Bergen\",\"Floor\":2}",
    UserIpAddress = "127.0.0.1",
});

// Both criteria must match, giving the three lamp entries newest first.
Print($"Entries of user ann on record {lamp.Id}:", await audit.GetAuditLogsBySpecificFilterAsync(new SpecificAuditLogFilterDto { userId = "ann", recordId = lamp.Id }));
Print($"Entries matching \"{tag}\":", await audit.GetAuditLogsMatchingTextOrDateAsync(new AuditLogTextOrDateSearchDTO { searchText = tag }));

// A missing old or new value prints as "null", and the time uses the universal sortable "u"
// format.
static void Print(string title, PaginatedLogsResultDto<AuditRecordDto> page)
{
    Console.WriteLine($"{title} {page.TotalRecords} in {page.TotalPages} page(s)");
    foreach (var entry in page.Records)
    {
        Console.WriteLine($"  {entry.ActionType} of {entry.EntityType} {entry.RecordId} by {entry.UserId} at {entry.ActionTime:u}: {entry.Reason}");
        foreach (var change in entry.Changes)
        {
            Console.WriteLine($"    {change.Field}: {change.OldValue ?? "null"} -> {change.NewValue ?? "null"}");
        }
    }
}

public class Product
{
    public string Id { get; set; }
    public string Name { get; set; }
    public decimal Price { get; set; }
}
