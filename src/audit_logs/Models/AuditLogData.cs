/*
 * Carries caller-supplied fields that CreateAuditLogAsync copies into an AuditRecord, keeping
 * ActionTime as given rather than stamping the current time.
 */
using System;

namespace audit_logs.Models
{
    /// <summary>
    /// DTO for basic creation of the audit record
    /// </summary>
    public class AuditLogData
    {
        public string EntityType { get; set; }


        public string RecordId { get; set; }


        public string UserId { get; set; }


        public string ActionType { get; set; }

        public string Reason { get; set; }


        public DateTime ActionTime { get; set; }


        /// <summary>
        /// Compared with ModifiedJson to build the record's Changes.
        /// </summary>
        public object OriginalJson { get; set; }


        public string ModifiedJson { get; set; }


        public string UserIpAddress { get; set; }
    }

}
