/*
 * Treats a version as valid only when it is not null and not 0.0, so 0.0.5 counts as invalid.
 */
using System;

namespace Ixdevia.Enterprise.OnlinePatch
{
    public static class VersionExtensions
    {
        public static bool IsValid(this Version version)
        {
            return version != null && (version.Major != 0 || version.Minor != 0);
        }
    }
}
