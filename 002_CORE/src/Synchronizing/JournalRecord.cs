/*
 * Extends a journal index with the item payload, per-client keys and a file-name-style Title. Keys
 * maps each client name to that client's key for the item, compared case-insensitively by default.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CORE.Synchronizing
{
    public class JournalRecord : JournalIndex
    {
        public string Title
        {
            // Uses CoreKey when it is set, otherwise ItemLocation-ItemKey with invalid file-name
            // characters removed. Priority 5 in repo "Jobs" with CoreKey "abc" gives
            // "005-Jobs.abc"; priorities above 999 print all their digits.
            get
            {
                var str = CoreKey;
                if (string.IsNullOrEmpty(str)) str = MakeStringFileFriendly( ItemLocation + "-" + ItemKey);
                return Priority.ToString( "000" ) + "-" + RepoName + "." + str;
            }
        }
        public string CoreKey { get; set; }
        public string JournalFilePath { get; set; }
        public string From { get; set; }
        public string To { get; set; }

        public string GetKey( string clientName )
        {
            if( Keys.ContainsKey( clientName ) ) return Keys[ clientName ];
            return string.Empty;
        }

        public string GetStartKey()
        {
            // Returns the value that enumerates first, or an empty string when no keys are set.
            if( Keys.Count > 0 ) return Keys.Values.ToList()[ 0 ];
            else return string.Empty;
        }

        public Dictionary<string, string> Keys { get; set; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public void SetKey( string name, string value )
        {
            // Adds or overwrites; with the default comparer, setting "ClientA" and then "clienta"
            // leaves one entry holding the second value.
            if( Keys.ContainsKey( name ) ) Keys[ name ] = value;
            else Keys.Add( name, value );
        }

        public int SyncAttempts { get; set; } = 0;
        public JObject RepoItem { get; set; }
        
        private string MakeStringFileFriendly(string str)
        {
            foreach( var c in Path.GetInvalidFileNameChars() )
            {
                str = str.Replace(c.ToString(), string.Empty);
            }

            return str;
        }
    }
}
