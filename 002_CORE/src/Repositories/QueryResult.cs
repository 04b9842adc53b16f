/*
 * Holds one query's returned rows and total count; by default the data is empty and unpaged, with
 * PageNumber -1.
 */
using System.Collections.Generic;

namespace CORE.Repositories
{
    public class QueryResult
    {
        public IEnumerable<object> Data { get; set; } = new List<object>();
        public long TotalItems { get; set; } = 0;
        public bool IsPaged { get; set; } = false;
        public int PageNumber { get; set; } = -1;
    }
}
