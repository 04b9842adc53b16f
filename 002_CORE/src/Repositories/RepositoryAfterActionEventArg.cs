/*
 * Event data sent after a repository action; here RecordType is stored directly rather than read
 * from Item.
 */
using System;

namespace CORE.Repositories {
    public class RepositoryAfterActionEventArg : EventArgs {
        public string RepositoryName { get; set; }
        public string Action { get; set; }
        public Type RecordType { get; set; }
        public object Item { get; set; }
        public DateTime Stamp { get; set; } = DateTime.Now;
    }
}
