using System;

namespace Ixdevia.Enterprise.OnlinePatch
{
    /// <summary>
    /// A setting asked for by key is not in its store (registry, configuration file or database).
    /// </summary>
    [Serializable]
    public class SettingNotFoundException : Exception
    {
        public SettingNotFoundException(string message)
            : base(message)
        {
        }
    }
}
