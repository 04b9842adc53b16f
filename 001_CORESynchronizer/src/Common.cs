/*
 * Holds process-wide static state: a Core connection assigned elsewhere, and a globals dictionary
 * whose keys ignore case.
 */
using System;
using System.Collections.Generic;
using CORE.Support;

namespace CORE.Synchronizer
{
    /// <summary>
    /// Common globals with Synchronizer
    /// </summary>
    class Common
    {
        public static CoreConnectionV8 Core { get; set; }

        public static Dictionary<String,object> Globals{get;} = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    }
}
