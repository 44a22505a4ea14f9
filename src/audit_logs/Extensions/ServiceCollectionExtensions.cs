using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using audit_logs.Services;
using audit_logs.Services.Interfaces;
using audit_logs.Models.AppSettings;
using Microsoft.Extensions.Options;

namespace audit_logs.Extensions
{
    /// <summary>
    /// Extension method for correct functionality of the audit-logs library 
    /// </summary>
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddAuditServices(
            this IServiceCollection services,
            IConfiguration configuration)
        {
            // Register the audit database settings
            services.Configure<MongoDbSettingsAudit>(configuration.GetSection("DatabaseConfigurationAudit"));

            // Register the AuditService as scoped
            services.AddScoped<IAuditService, AuditService>(sp =>
            {
                var dbSettings = sp.GetRequiredService<IOptions<MongoDbSettingsAudit>>();
                return new AuditService(dbSettings);
            });
            // Stateless, so a scoped lifetime only affects instance count.
            services.AddScoped<IDeepCopyService, DeepCopyService>();


            return services;
        }
    }
}
