using System;

namespace Obrotro.LTSRAssistant.Utilities
{
    /// <summary>
    /// An inclusive range of versions, compared with undefined parts counted as 0.
    /// </summary>
    public class VersionRange
    {
        private readonly Version mMinimum;
        private readonly Version mMaximum;

        /// <summary>
        /// Creates the range from its two bounds.
        /// </summary>
        /// <exception cref="FormatException">A bound is not a version.</exception>
        public VersionRange(string minimum, string maximum)
        {
            mMinimum = CtxVersion.Normalize(new Version(CtxVersion.ParseVersionString(minimum)));
            mMaximum = CtxVersion.Normalize(new Version(CtxVersion.ParseVersionString(maximum)));
        }

        /// <summary>
        /// True when the version lies between the bounds, both included.
        /// </summary>
        public bool Contains(Version version)
        {
            if (version == null)
            {
                return false;
            }
            Version normalized = CtxVersion.Normalize(version);
            return normalized >= mMinimum && normalized <= mMaximum;
        }
    }
}
