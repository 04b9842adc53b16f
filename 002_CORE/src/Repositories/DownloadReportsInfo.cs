/*
 * Pairs a template string with a list of data objects; the constructor starts the list empty so
 * callers can add to it at once.
 */
using System.Collections.Generic;

namespace CORE.Repositories {
    public class DownloadReportsInfo {
        public string Template { get; set; }
        public List<object> DataObjects { get; set; }

        public DownloadReportsInfo() {
            DataObjects = new List<object>();
        }
    }
}
