using System;
using System.Collections.Generic;
using System.Linq;

namespace CORE.Synchronizer
{
    /// <summary>
    /// Model defining how nodes on client map to the repository.
    /// </summary>
    public class RepositoryClientMapping
    {
        /// <summary>
        /// The name of the repository in the repository.config.json
        /// </summary>
        public String RepositoryName { get; set; }

        /// <summary>
        /// Mapping Field from Client to Repository
        /// </summary>
        public Dictionary<String, FieldMapInfo> Mappings { get; set; } = new Dictionary<string, FieldMapInfo>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Represents the info to locate a field 
    /// </summary>
    public class FieldMapInfo
    {
        /// <summary>
        /// Table on the client system that holds the field.
        /// </summary>
        public String ClientTable { get; set; }

        /// <summary>
        /// Column used to locate the row within ClientTable.
        /// </summary>
        public String ClientKey { get; set; }

        /// <summary>
        /// Column on the client whose value is mapped.
        /// </summary>
        public String ClientField { get; set; }

        /// <summary>
        /// Field name on the repository side that ClientField maps to.
        /// </summary>
        public String RepositoryField { get; set; }
    }
}
