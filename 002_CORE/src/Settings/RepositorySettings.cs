/*
 * Free-form string key/value settings for a repository.
 */
using System.Collections.Generic;

namespace CORE.Settings
{
    public class RepositorySettings
    {
        public Dictionary<string,string> ExtraSettings { get; set; }
    }
    
}
