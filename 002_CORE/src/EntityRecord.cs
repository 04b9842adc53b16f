/*
 * A core record as the synchronizer reads it: its key and the keys each client system holds for it.
 * Keys maps a client name to that client's key, compared case-insensitively as in JournalRecord.
 */
using System;
using System.Collections.Generic;

namespace LWP.Business.Entity
{
    public class EntityRecord
    {
        public string Key { get; set; }

        public Dictionary<string, string> Keys { get; set; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string GetKey( string clientName )
        {
            if( Keys != null && Keys.ContainsKey( clientName ) ) return Keys[ clientName ];
            return string.Empty;
        }
    }
}
