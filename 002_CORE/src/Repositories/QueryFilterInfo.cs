/*
 * Carries a list query: the resource and properties, page number and page size, ordering, field
 * filters, global search text, an optional start date, grouping, and two access and date flags.
 */
using System;
using System.Collections.Generic;

namespace CORE.Repositories
{
    public class QueryFilterInfo
    {
        public string ResourceName { get; set; }
        public List<string> Properties { get; set; } = new List<string>();
        /// <summary>
        /// PageNumber starts at 0 and NumberPerPage at 50 unless the caller sets them.
        /// </summary>
        public int PageNumber { get; set; } = 0;
        public int NumberPerPage { get; set; } = 50;
        public List<QueryOrderingInfo> Ordering { get; set; } = new List<QueryOrderingInfo>();
        public List<QueryFieldFilterInfo> Filters { get; set; } = new List<QueryFieldFilterInfo>();
        public string GlobalSearchValue { get; set; }
        public DateTime? StartDate { get; set; }
        public List<string> GroupBy { get; set; } = new List<string>();
        public bool UseFacilityAccess { get; set; } = true;
        public bool UseHotDate { get; set; } = false;

    }
}
