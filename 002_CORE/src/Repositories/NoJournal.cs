/*
 * Marker attribute with no data; only its presence matters.
 */
using System;

namespace CORE.Repositories
{
    public class NoJournal : Attribute
    {
        public NoJournal()
        {
        }
    }
}
