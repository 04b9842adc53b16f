/*
 * Describes a stored query against a repository: columns, an optional join, a LINQ clause as text,
 * grouping, distinct columns, orderings and filters, plus a design name and description. Clone
 * copies it through a JSON round trip.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CORE.Repositories
{
    public class QueryInfo
    {
        public string Key { get; set; }
        public string RepositoryName { get; set; }
        public string JoinRepo { get; set; }
        public string JoinWhereClause { get; set; }
        public List<string> Columns { get; set; }
        public QueryInfo()
        {
            Columns = new List<string>();
            Orderings = new List<QueryOrderingInfo>();
        }

        public string LinqClause { get; set; }

        public List<string> GroupBy { get; set; } = new List<string>();

        public List<string> DistinctColumns { get; set; } = new List<string>();

        public List<QueryOrderingInfo> Orderings { get; set; }

        public List<QueryFieldFilterInfo> Filters { get; set; } = new List<QueryFieldFilterInfo>();

        public string DesignName { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Serializing and then deserializing gives a deep copy, so the copy's lists are
        /// independent of the original's; filter values typed as object come back as JSON-derived
        /// types, e.g. an int 5 returns as a long 5.
        /// </summary>
        public QueryInfo Clone() {
            var json = JsonConvert.SerializeObject(this);
            return JsonConvert.DeserializeObject<QueryInfo>(json);
        }
    }
}
