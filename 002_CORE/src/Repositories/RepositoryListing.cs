/*
 * Maps repository names to assembly-qualified type names, stored as strings, with keys matched
 * without regard to case.
 */
using System;
using System.Collections.Generic;

namespace CORE.Repositories {
    public class RepositoryListing {
        public Dictionary<string, string> RepoTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Dictionary.Add throws on a duplicate key, including one that differs only in case, e.g.
        /// adding "Users" after "users".
        /// </summary>
        public void Add(string key, Type repoType) {

            RepoTypes.Add(key, repoType.AssemblyQualifiedName);
        }

        /// <summary>
        /// Returns null for an unknown name instead of throwing.
        /// </summary>
        public string Get(string key) {
            if (!RepoTypes.ContainsKey(key))
                return null;
            return RepoTypes[key];
        }

        public bool Has(string repoName) {
            return RepoTypes.ContainsKey(repoName);
        }
    }
}
