/*
 * Filter input for GetAuditLogsBySpecificFilterAsync, where each set field adds an exact-match or
 * range condition and all are combined with AND.
 */
using System;

namespace audit_logs.Models.DTO
{
    /// <summary>
    /// DTO to filter audit logs by specific criteria
    /// </summary>
    public class SpecificAuditLogFilterDto
    {
        public string userId { get; set; }
        public string recordId { get; set; }
        public string entityType { get; set; }
        /// <summary>
        /// Applied alongside startDate and endDate, not instead of them.
        /// </summary>
        public DateTime? actionTime { get; set; }
        public DateTime? startDate { get; set; }
        public DateTime? endDate { get; set; }
        public int pageNumber { get; set; } = 1;
        public int pageSize { get; set; } = 10;

    }
}
