using System;
using System.Collections.Generic;
using System.Linq;
using Obrotro.LTSRAssistant.Utilities;

namespace Obrotro.LTSRAssistant.Reporting
{
    public class VersionMatrix
    {
        public List<Version> IncludeList { get; set; }
        public List<Version> ExcludeList { get; set; }
        public VersionRange VersionRange { get; set; }

        /// <summary>
        /// A version matches when it is in the range or the include list, and is not in the exclude
        /// list; exclusion always wins.
        /// </summary>
        public bool Contains(Version version)
        {
            // A null version never matches any matrix.
            if (version == null)
                return false;
            /*
             * Find if the range contains the version.
             */

            bool rangeContainsVersion = false;
            if (VersionRange != null)
            {
                rangeContainsVersion = VersionRange.Contains(version);
            }
            /*
             * Find if the exclude list contains the version. If it does then no need to match the version range.
             */

            var ctxVersionComparer = new CtxVersionComparer();
            // Include and exclude lists use CtxVersionComparer rather than default Version
            // equality.
            return (rangeContainsVersion || IncludeList.Contains(version, ctxVersionComparer)) && !ExcludeList.Contains(version, ctxVersionComparer);
        }

        /// <summary>
        /// Lists start empty, so Contains never sees null lists unless a caller replaces them.
        /// </summary>
        public VersionMatrix()
        {
            IncludeList = new List<Version>();
            ExcludeList = new List<Version>();
        }
    }
}
