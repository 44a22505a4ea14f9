/*
 * Maps a stored AuditRecord to an AuditRecordDto. The ObjectId becomes its string form, and each
 * change's BSON old and new values become plain CLR objects through Change.ConvertBsonValue.
 */
using audit.Model;
using audit_logs.Models;
using static audit.Model.AuditRecord;
using static audit_logs.Utils.JsonConverter;
using System.Linq;
using System.Collections.Generic;

namespace audit_logs.Utils
{
    public static class AuditRecordMapper
    {
        public static AuditRecordDto ToDto(this AuditRecord record)
        {
            return new AuditRecordDto()
            {
                Id = record.Id.ToString(),
                EntityType = record.EntityType,
                RecordId = record.RecordId,
                UserId = record.UserId,
                ActionType = record.ActionType,
                ActionTime = record.ActionTime,
                Reason = record.Reason,
                UserIpAddress = record.UserIpAddress,
                Changes = record.Changes?.Select(c => new ChangeDto()
                {
                    Field = c.Field,
                    OldValue = Change.ConvertBsonValue(c.OldValue),
                    NewValue = Change.ConvertBsonValue(c.NewValue),
                    ValueType = c.ValueType
                }).ToList()
                 ?? new List<ChangeDto>()
            };
        }
    }
}
