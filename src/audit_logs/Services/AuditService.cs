using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using audit.Model;
using audit_logs.Models.AppSettings;
using audit_logs.Repositories;
using audit_logs.Repositories.Interfaces;
using audit_logs.Services.Interfaces;
using audit_logs.Utils;
using Microsoft.Extensions.Options;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Newtonsoft.Json;
using JsonConvert = Newtonsoft.Json.JsonConvert;
using Serilog;
using audit_logs.Models;
using audit_logs.Models.DTO;

namespace audit_logs.Services
{
    /// <summary>
    /// Three constructors: use an existing repository, build one over a given database, or build
    /// one from bound settings.
    /// </summary>
    public class AuditService : IAuditService
    {
        private readonly IAuditRecordRepository _auditLogRepository;

        public AuditService(IAuditRecordRepository auditLogRepository)
        {
            _auditLogRepository = auditLogRepository;
        }

        public AuditService(IMongoDatabase database)
        {
            _auditLogRepository = new AuditRecordRepository(database);
        }

        public AuditService(IOptions<MongoDbSettingsAudit> dbSettings)
        {
            _auditLogRepository = new AuditRecordRepository(dbSettings);
        }

        /// <summary>
        /// Exposes the same repository the service writes to, so callers can query or delete
        /// through it directly.
        /// </summary>
        public IAuditRecordRepository AuditLogRepository => _auditLogRepository;

        #region Methods
        /// <summary>
        /// Records an audit entry in the database.
        /// </summary>
        /// <param name="auditRecord">The audit record to be recorded. Cannot be null and must have all fields filled.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public async Task RecordAuditAsync(AuditRecord auditRecord)
        {
            // A null record is logged and dropped without throwing, so a caller that awaits this
            // cannot tell that nothing was stored.
            if (auditRecord == null)
            {
                Log.Error("Audit record is null.");
                return;
            }
            // Reason and ActionTime are not checked. Changes only has to be non-null, so an empty
            // change list is still stored.
            var fields = new[] {
            ("EntityType", string.IsNullOrWhiteSpace(auditRecord.EntityType)),
            ("RecordId", string.IsNullOrWhiteSpace(auditRecord.RecordId)),
            ("UserId", string.IsNullOrWhiteSpace(auditRecord.UserId)),
            ("ActionType", string.IsNullOrWhiteSpace(auditRecord.ActionType)),
            ("Changes", auditRecord.Changes == null ),
            ("UserIpAddress", string.IsNullOrWhiteSpace(auditRecord.UserIpAddress))
             };

            // Checks run in array order and stop at the first failure, so only that field is named
            // in the log.
            foreach ((string field, bool condition) in fields)
            {
                if (condition)
                {
                    Log.Error(
                        "Audit record field '{Field}' is invalid (null or empty).",
                        field
                    );
                    // Invalid records are logged and never inserted, and no exception reaches the
                    // caller.
                    return;
                }
            }

            await _auditLogRepository.InsertOneAsync(auditRecord);
        }

        /// <summary>
        /// Creates a deep copy of a specified source object.
        /// </summary>
        /// <remarks>The method performs a deep copy of the source object using Newtonsoft.Json. Ensure
        /// that the source object is serializable.</remarks>
        /// <typeparam name="T">The type of the object to copy. Must be a value type or a class.</typeparam>
        /// <param name="source">The object to be copied. Cannot be null.</param>
        /// <returns>A task that represents the asynchronous operation, containing the deep copied object of type T.</returns>
        public Task<T> JsonDeepCopyAsync<T>(T source)
        {
            // The copy runs on the thread pool, so a large object does not block the caller.
            return Task.Run(() =>
            {
                var serializedObject = JsonConvert.SerializeObject(source);
                var result = JsonConvert.DeserializeObject<T>(serializedObject);
                // A null source serializes to "null" and comes back null, so a null source ends
                // here with an exception.
                if (result == null)
                {
                    throw new InvalidOperationException("Deserialization resulted in null");
                }
                return result;
            });
        }

        /// <summary>
        /// Creates a deep copy of the specified object.
        /// </summary>
        /// <typeparam name="T">The type of the object to be copied.</typeparam>
        /// <param name="source">The object to be deep copied. Must be serializable.</param>
        /// <returns>A task that represents the asynchronous operation, containing the deep copied object of type T.</returns>
        public Task<T> DeepCopyAsync<T>(T source)
        {

            // Runs synchronously and returns a completed task.
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (BsonBinaryWriter bsonWriter = new BsonBinaryWriter(memoryStream))
                {
                    // Serialize the object to BSON
                    BsonSerializer.Serialize(bsonWriter, source);
                }

                // The writer block has ended, so everything is in the stream. The reader starts at
                // the current position, which must be rewound to the start.
                memoryStream.Seek(0, SeekOrigin.Begin);

                using (BsonBinaryReader bsonReader = new BsonBinaryReader(memoryStream))
                {
                    // Deserialize the BSON to the target type
                    T copy = BsonSerializer.Deserialize<T>(bsonReader);
                    return Task.FromResult(copy);
                }
            }
        }

        /// <summary>
        /// Creates an audit log entry with task.
        /// </summary>
        public async Task CreateAuditLogAsync(
                                                ClaimsPrincipal user,
                                                object dataOriginal,
                                                object dataModified,
                                                string reason
                                                )
        {
            // Both overloads check a null input, but they react differently. This one logs and
            // returns, while the AuditLogData overload throws.
            if (user == null)
            {
                Log.Error("An error occurred: User is null");
                return;
            }

            // Fields stay null until set below. Any that stay null or blank make RecordAuditAsync
            // drop the record.
            AuditRecord auditRecord = new AuditRecord();

            JsonComparer comparer = new JsonComparer();

            // The original object wins when both are present. EntityType and RecordId come from
            // it, not from the modified object.
            if (dataOriginal != null)
            {
                auditRecord.EntityType = IsAnonymousType(dataOriginal.GetType()) ? "AnonymousType" : dataOriginal.GetType().Name;
                // An "Id" property of any type gives the RecordId as text. An object without one, or
                // with a null Id, is recorded as "Not specified" below.
                PropertyInfo idProperty = dataOriginal.GetType().GetProperty("Id");
                if (idProperty != null)
                {
                    auditRecord.RecordId = idProperty.GetValue(dataOriginal)?.ToString();
                }
            }
            else if (dataModified != null)
            {
                auditRecord.EntityType = IsAnonymousType(dataModified.GetType()) ? "AnonymousType" : dataModified.GetType().Name;
                PropertyInfo idProperty = dataModified.GetType().GetProperty("Id");
                if (idProperty != null)
                {
                    auditRecord.RecordId = idProperty.GetValue(dataModified)?.ToString();
                }
            }

            auditRecord.RecordId ??= "Not specified";

            // Local server time, not UTC. Date filters compare against this stored value.
            auditRecord.ActionTime = DateTime.Now;
            auditRecord.Reason = string.IsNullOrEmpty(reason) ? "Not specified" : reason;
            // A missing or empty "IpAddress" claim becomes "Not specified", so this field never
            // fails validation.
            auditRecord.UserIpAddress = !string.IsNullOrEmpty(user.FindFirst("IpAddress")?.Value) ? user.FindFirst("IpAddress")?.Value ?? "Not specified" : "Not specified";
            // User id comes from the Name claim. A missing claim becomes "Not specified" rather
            // than failing validation.
            auditRecord.UserId = user.FindFirst(ClaimTypes.Name)?.Value ?? "Not specified";

            // An empty ToString() counts as absent. So an original that prints as empty is logged
            // as a create, even if a modified object is also given.
            if ((dataOriginal == null || string.IsNullOrEmpty(dataOriginal.ToString())))
            {
                auditRecord.ActionType = "create";
            }
            else if (dataModified == null || string.IsNullOrEmpty(dataModified.ToString()))
            {
                auditRecord.ActionType = "delete";
            }
            else
            {
                auditRecord.ActionType = "update";
            }

            auditRecord.Changes = comparer.GetDifferences(dataOriginal, dataModified);

            await RecordAuditAsync(auditRecord);
        }

        /// <summary>
        /// Checks if a given type is an anonymous type.
        /// </summary>
        private bool IsAnonymousType(Type type)
        {
            // Anonymous types are generic and their type names begin with this prefix. All of them
            // share one EntityType so the stored value is stable.
            return type.IsGenericType && type.Name.StartsWith("<>f__AnonymousType");
        }

        /// <summary>
        /// Creates an audit log entry asynchronously using the provided audit log data.
        /// </summary>
        /// <remarks>This method maps the properties of the <see cref="AuditLogData"/> object to an <see
        /// cref="AuditRecord"/> and calculates the differences between the original and modified JSON data. The
        /// resulting audit record is then recorded asynchronously.</remarks>
        /// <param name="auditLogData">The data used to create the audit log. Cannot be null.</param>
        public async Task CreateAuditLogAsync(AuditLogData auditLogData)
        {
            // All fields are copied as given. Validation happens only in RecordAuditAsync, which
            // logs and drops an incomplete record.
            if (auditLogData == null)
                throw new ArgumentNullException(nameof(auditLogData));

            var auditRecord = new AuditRecord
            {
                EntityType = auditLogData.EntityType,
                RecordId = auditLogData.RecordId,
                UserId = auditLogData.UserId,
                ActionTime = auditLogData.ActionTime,
                ActionType = auditLogData.ActionType,
                Reason = auditLogData.Reason,
                UserIpAddress = auditLogData.UserIpAddress,
            };

            JsonComparer comparer = new JsonComparer();

            // The original and modified values are passed to the comparer exactly as received,
            // with no parsing here.
            auditRecord.Changes = comparer.GetDifferences(auditLogData.OriginalJson, auditLogData.ModifiedJson);
            await RecordAuditAsync(auditRecord);
        }
        #endregion

        #region Get Audit Logs

        /// <summary>
        /// Retrieves a paginated list of audit log records based on the specified filter criteria.
        /// </summary>
        /// <remarks>The method supports filtering by user ID, record ID, entity type, and a date range.
        /// Only records that match the specified filter criteria will be returned.</remarks>
        /// <param name="filterDto">An object containing filter and pagination parameters used to query the audit logs. Must not be null.</param>
        /// <returns>A <see cref="PaginatedLogsResultDto{AuditRecordDto}"/> containing the paginated audit log records that match
        /// the specified filter criteria.</returns>
        public async Task<PaginatedLogsResultDto<AuditRecordDto>> GetAuditLogsBySpecificFilterAsync(SpecificAuditLogFilterDto filterDto)
        {
            // Pages are 1-based. Zero or negative page numbers and sizes throw before any query
            // runs.
            if (filterDto.pageNumber <= 0)
                throw new ArgumentException("Page number must be greater than 0.", nameof(filterDto.pageNumber));
            if (filterDto.pageSize <= 0)
                throw new ArgumentException("Page size must be greater than 0.", nameof(filterDto.pageSize));

            // Build the filter for querying audit logs based on the provided criteria
            var filter = BuildAuditLogFilter(filterDto.userId, filterDto.recordId, filterDto.entityType, filterDto.startDate, filterDto.endDate, filterDto.actionTime);

            // Calculate the total number of records based on the filter
            var totalRecords = await _auditLogRepository.CountDocumentsAsync(filter);

            // Calculate pagination details
            var totalPages = (int)Math.Ceiling((double)totalRecords / filterDto.pageSize);

            // Build the sort definition to order the audit logs by action time in descending order
            var sort = Builders<AuditRecord>.Sort.Descending(x => x.ActionTime);

            // Get paginated results from the repository
            var paginatedLogs = await _auditLogRepository.GetPaginatedAsync(
                filterDto.pageNumber,
                filterDto.pageSize,
                filter,
                sort
            );

            // Map the data to AuditRecordDto
            var records = paginatedLogs.Select(record => AuditRecordMapper.ToDto(record)).ToList();

            // Create and return the paginated result
            return new PaginatedLogsResultDto<AuditRecordDto>
            {
                CurrentPage = filterDto.pageNumber,
                PageSize = filterDto.pageSize,
                TotalRecords = totalRecords,
                TotalPages = totalPages,
                Records = records
            };
        }

        /// <summary>
        /// Retrieves a paginated list of audit log records that match the specified search text or date range.
        /// </summary>
        /// <remarks>If no search text or date range is specified, all audit log records are returned,
        /// paginated according to the provided page number and page size.</remarks>
        /// <param name="filtertTextOrDateDto">An object containing the search criteria, including optional search text, an optional date range, pagination
        /// parameters, and optional action time filter. The pagination parameters must be valid (page number and page
        /// size greater than zero).</param>
        /// <returns>A <see cref="PaginatedLogsResultDto{AuditRecordDto}"/> containing the paginated audit log records that match
        /// the specified criteria.</returns>
        public async Task<PaginatedLogsResultDto<AuditRecordDto>> GetAuditLogsMatchingTextOrDateAsync(AuditLogTextOrDateSearchDTO filtertTextOrDateDto)
        {
            if (filtertTextOrDateDto.pageNumber <= 0)
                throw new ArgumentException("Page number must be greater than 0.", nameof(filtertTextOrDateDto.pageNumber));
            if (filtertTextOrDateDto.pageSize <= 0)
                throw new ArgumentException("Page size must be greater than 0.", nameof(filtertTextOrDateDto.pageSize));

            FilterDefinition<AuditRecord> filter;

            // Whitespace-only text alone means no filter. If a date is also set, that text passes
            // the non-empty check below and becomes a pattern.
            if (!string.IsNullOrWhiteSpace(filtertTextOrDateDto.searchText) || filtertTextOrDateDto.startDate.HasValue || filtertTextOrDateDto.endDate.HasValue || filtertTextOrDateDto.actionTime.HasValue)
            {
                filter = BuildAuditLogFilterByText(filtertTextOrDateDto.searchText, filtertTextOrDateDto.startDate, filtertTextOrDateDto.endDate, filtertTextOrDateDto.actionTime);
            }
            else
            {
                filter = Builders<AuditRecord>.Filter.Empty;
            }

            var totalRecords = await _auditLogRepository.CountDocumentsAsync(filter);
            var totalPages = (int)Math.Ceiling((double)totalRecords / filtertTextOrDateDto.pageSize);

            var sort = Builders<AuditRecord>.Sort.Descending(x => x.ActionTime);

            var paginatedLogs = await _auditLogRepository.GetPaginatedAsync(
                filtertTextOrDateDto.pageNumber,
                filtertTextOrDateDto.pageSize,
                filter,
                sort
            );

            var records = paginatedLogs.Select(record => AuditRecordMapper.ToDto(record)).ToList();

            return new PaginatedLogsResultDto<AuditRecordDto>
            {
                CurrentPage = filtertTextOrDateDto.pageNumber,
                PageSize = filtertTextOrDateDto.pageSize,
                TotalRecords = totalRecords,
                TotalPages = totalPages,
                Records = records
            };
        }
        #endregion


        #region Private Methods
        /// <summary>
        /// Constructs a filter for audit log records based on the specified criteria.
        /// </summary>
        /// <remarks>All parameters are optional. If no criteria are specified, the returned filter will
        /// match all audit log records. Filtering is inclusive of the start and end dates if provided.</remarks>
        /// <param name="userId">The identifier of the user whose audit logs are to be filtered. If <see langword="null"/> or empty, user ID is
        /// not included in the filter.</param>
        /// <param name="recordId">The identifier of the specific audit record to filter. If <see langword="null"/> or empty, record ID is not
        /// included in the filter.</param>
        /// <param name="entityType">The type of entity for which audit logs should be retrieved. If <see langword="null"/> or empty, entity type
        /// is not included in the filter.</param>
        /// <param name="startDate">The lower bound of the date range for filtering audit logs. Only records with an action time on or after this
        /// date and time will be included. If <see langword="null"/>, no lower bound is applied.</param>
        /// <param name="endDate">The upper bound of the date range for filtering audit logs. Only records with an action time on or before
        /// this date and time will be included. If <see langword="null"/>, no upper bound is applied.</param>
        /// <param name="actionTime">An exact action time to match. If <see langword="null"/>, it is not included in the filter.</param>
        /// <returns>A <see cref="FilterDefinition{AuditRecord}"/> that represents the combined filter for the specified
        /// criteria. If no criteria are specified, returns an empty filter that matches all records.</returns>
        private static FilterDefinition<AuditRecord> BuildAuditLogFilter(
            string userId,
            string recordId,
            string entityType,
            DateTime? startDate,
            DateTime? endDate,
            DateTime? actionTime
        )
        {
            // Every given criterion must match, because they are combined with AND. Empty strings
            // are treated like null and skipped.
            var builder = Builders<AuditRecord>.Filter;
            var filters = new List<FilterDefinition<AuditRecord>>();

            if (!string.IsNullOrEmpty(userId))
            {
                filters.Add(builder.Eq(x => x.UserId, userId));
            }

            if (!string.IsNullOrEmpty(recordId))
            {
                filters.Add(builder.Eq(x => x.RecordId, recordId));
            }

            if (startDate.HasValue)
            {
                // Both bounds are inclusive. For example, start 10:00 and end 11:00 keep entries
                // at exactly 10:00 and 11:00.
                filters.Add(builder.Gte(x => x.ActionTime, startDate.Value));
            }

            if (endDate.HasValue)
            {
                filters.Add(builder.Lte(x => x.ActionTime, endDate.Value));
            }

            if (actionTime.HasValue)
            {
                // Exact equality, combined with any range above. A time outside the range
                // therefore matches nothing.
                filters.Add(builder.Eq(x => x.ActionTime, actionTime));
            }

            if (!string.IsNullOrEmpty(entityType))
            {
                filters.Add(builder.Eq(x => x.EntityType, entityType));
            }

            return filters.Count > 0
                ? builder.And(filters)
                : builder.Empty;
        }

        /// <summary>
        /// Builds a filter definition for querying audit log records based on the specified search text and optional
        /// date or action time criteria.
        /// </summary>
        /// <param name="searchText">The text to search for within audit log records. If null or empty, no text criteria is applied.</param>
        /// <param name="startDate">The optional start date for filtering audit log records. If specified together with <paramref
        /// name="endDate"/>, only records with an action time between these dates (inclusive) are included. If only <paramref
        /// name="startDate"/> is specified, records with an action time on or after this date are included.</param>
        /// <param name="endDate">The optional end date for filtering audit log records. If specified together with <paramref
        /// name="startDate"/>, only records with an action time between these dates (inclusive) are included. If only <paramref
        /// name="endDate"/> is specified, records with an action time on or before this date are included.</param>
        /// <param name="actionTime">An optional specific action time to filter records to only those that occurred at this exact time. If <paramref
        /// name="startDate"/> or <paramref name="endDate"/> is specified, this parameter is ignored.</param>
        /// <returns>A filter definition that matches audit log records containing the specified search text in the user ID,
        /// record ID, entity type, or action type, and optionally matching the specified date or action time criteria.
        /// Returns an empty filter if no criteria are provided.</returns>
        private static FilterDefinition<AuditRecord> BuildAuditLogFilterByText(
            string searchText,
            DateTime? startDate = default,
            DateTime? endDate = default,
            DateTime? actionTime = default
        )
        {
            var builder = Builders<AuditRecord>.Filter;
            var filters = new List<FilterDefinition<AuditRecord>>();

            // A start or end date takes priority. actionTime is used only when neither bound is
            // given.
            if (startDate.HasValue && endDate.HasValue)
            {
                filters.Add(builder.And(
                    builder.Gte(x => x.ActionTime, startDate.Value),
                    builder.Lte(x => x.ActionTime, endDate.Value)
                ));
            }
            else if (startDate.HasValue)
            {
                filters.Add(builder.Gte(x => x.ActionTime, startDate.Value));
            }
            else if (endDate.HasValue)
            {
                filters.Add(builder.Lte(x => x.ActionTime, endDate.Value));
            }
            else if (actionTime.HasValue)
            {
                filters.Add(builder.Eq(x => x.ActionTime, actionTime));
            }

            if (!string.IsNullOrEmpty(searchText))
            {
                // The text is escaped, so it is matched literally, case-insensitively, anywhere
                // inside a field. For example, "a.b" matches only "a.b", not "axb".
                var regex = new Regex(Regex.Escape(searchText), RegexOptions.IgnoreCase);
                var bsonRegex = new BsonRegularExpression(regex);

                // Text may match any one of the four fields. The text match is then ANDed with the
                // date criterion.
                filters.Add(builder.Or(
                    builder.Regex(x => x.UserId, bsonRegex),
                    builder.Regex(x => x.RecordId, bsonRegex),
                    builder.Regex(x => x.EntityType, bsonRegex),
                    builder.Regex(x => x.ActionType, bsonRegex)
                ));
            }

            return filters.Any() ? builder.And(filters) : builder.Empty;
        }
        #endregion
    }
}
