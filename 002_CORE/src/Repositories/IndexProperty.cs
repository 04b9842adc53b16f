/*
 * Attribute that marks something for an index, with IsUnique taken from the constructor and false
 * by default.
 */
using System;

namespace CORE.Repositories
{
    public class IndexProperty : Attribute
    {
        public bool IsUnique = false;
        public IndexProperty(bool isUnique = false)
        {
            IsUnique = isUnique;
        }
    }
}
