using System;
using System.Collections.Generic;

namespace audit_logs.Models
{
    /// <summary>
    /// Represents a Data Transfer Object (DTO) for audit record retrieval, containing the relevant information about an action performed on an entity.
    /// </summary>
    public class AuditRecordDto
    {

        public string Id { get; set; }


        public string EntityType { get; set; }


        /// <summary>
        /// Id of the audited business record, taken from its Id property. It is not this entry's
        /// own id.
        /// </summary>
        public string RecordId { get; set; }


        public string UserId { get; set; }


        public string ActionType { get; set; }


        /// <summary>
        /// Local server time when the entry is created through the claims-based overload.
        /// </summary>
        public DateTime ActionTime { get; set; }


        public List<ChangeDto> Changes { get; set; }


        public string Reason { get; set; }


        public string UserIpAddress { get; set; }
    }


    public class ChangeDto
    {

        public string? Field { get; set; }


        public object? OldValue { get; set; }


        public object? NewValue { get; set; }


        public string? ValueType { get; set; }
    }

}
