/*
 * Describes one pending change: the repository item it concerns, the CRUD action, a priority
 * defaulting to 200, a UTC creation stamp and the last error seen.
 */
using System;

namespace CORE.Synchronizing
{
    public class JournalIndex
    {
        public string JournalRecordKey { get; set; }
        public string ItemLocation { get; set; }
        public string ItemKey { get; set; }
        public string RepoName { get; set; }
        public string CrudAction { get; set; }
        public int Priority { get; set; } = 200;
        public DateTime Stamp { get; set; } = DateTime.UtcNow;
        public string LastError { get; set; }
    }
}
