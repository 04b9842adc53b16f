/*
 * Attribute that marks something as auditable, with RequireApproval taken from the constructor and
 * false by default.
 */
using System;

namespace CORE.Repositories
{
    public class Auditable : Attribute
    {
        public bool RequireApproval = false;
        public Auditable(bool requireApproval = false)
        {
            RequireApproval = requireApproval;
        }
    }
}
