/*
 * Holds one page of mapped records with its counts.
 */
using System.Collections.Generic;

namespace audit_logs.Models
{
    public class PaginatedLogsResultDto<T>
    {

        public int CurrentPage { get; set; }


        public int PageSize { get; set; }


        public long TotalRecords { get; set; }


        /// <summary>
        /// Ceiling of TotalRecords over PageSize: 25 records at size 10 gives 3.
        /// </summary>
        public int TotalPages { get; set; }


        public IEnumerable<T> Records { get; set; }
    }
}
