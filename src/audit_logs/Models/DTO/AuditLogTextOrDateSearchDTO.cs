/*
 * Search input for GetAuditLogsMatchingTextOrDateAsync, which throws unless pageNumber and
 * pageSize are above zero.
 */
using System;

namespace audit_logs.Models.DTO
{
    /// <summary>
    /// DTO auditLog to filter audit logs
    /// </summary>
    public class AuditLogTextOrDateSearchDTO
    {
        public string searchText { get; set; }
        /// <summary>
        /// Ignored when startDate or endDate is set.
        /// </summary>
        public DateTime? actionTime { get; set; }
        public DateTime? startDate { get; set; }
        public DateTime? endDate { get; set; }
        public int pageNumber { get; set; } = 1;
        public int pageSize { get; set; } = 10;
    }
}
