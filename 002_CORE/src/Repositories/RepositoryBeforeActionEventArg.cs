/*
 * Event data sent before a repository action, with a settable Cancel flag and a local-time Stamp
 * taken when the object is created.
 */
using System;

namespace CORE.Repositories {
    public class RepositoryBeforeActionEventArg : EventArgs {
        public string RepositoryName { get; set; }
        /// <summary>
        /// Read from Item each time, so reading it while Item is null throws.
        /// </summary>
        public Type RecordType {
            get {
                return Item.GetType();
            }
        }
        public object Item { get; set; }
        public DateTime Stamp { get; set; } = DateTime.Now;
        public bool Cancel { get; set; } = false;
    }
}
