/*
 * Groups the configured libraries by role into four lists of BusinessSetting entries, each naming
 * a library file and namespace.
 */
using System.Collections.Generic;

namespace CORE.Settings
{
    public class AllBusinessSetting
    {
        public List<BusinessSetting> Repositories { get; set; }
        public List<BusinessSetting> Businesses { get; set; }
        public List<BusinessSetting> Synchronizers { get; set; }
        public List<BusinessSetting> Controllers { get; set; }
    }
}
