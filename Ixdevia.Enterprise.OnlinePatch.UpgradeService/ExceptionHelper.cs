using System;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService
{
    internal static class ExceptionHelper
    {
        /// <summary>
        /// Throws ArgumentNullException naming the argument when its value is null.
        /// </summary>
        public static void ThrowIfNull(string name, object value)
        {
            if (value == null)
                throw new ArgumentNullException(name);
        }
    }
}
