namespace audit_logs.Models.AppSettings
{
    /// <summary>
    /// Represents the settings for can be configured MongoDB database.
    /// </summary>
    public class MongoDbSettingsAudit
    {

        /// <summary>
        /// Bound from the "DatabaseConfigurationAudit" section by AddAuditServices.
        /// </summary>
        public string ConnectionString { get; set; }


        public string DatabaseName { get; set; }
    }
}
