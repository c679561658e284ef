using System;
using System.Collections.Generic;

namespace Obrotro.LTSRAssistant.Utilities
{
    /// <summary>
    /// Compares versions part by part, counting an undefined build or revision as 0. Version's own
    /// equality treats "7.15.4000" and "7.15.4000.0" as different.
    /// </summary>
    public class CtxVersionComparer : IEqualityComparer<Version>
    {
        public bool Equals(Version x, Version y)
        {
            if (x == null || y == null)
            {
                return x == null && y == null;
            }
            return CtxVersion.Normalize(x).Equals(CtxVersion.Normalize(y));
        }

        public int GetHashCode(Version version)
        {
            return version == null ? 0 : CtxVersion.Normalize(version).GetHashCode();
        }
    }
}
