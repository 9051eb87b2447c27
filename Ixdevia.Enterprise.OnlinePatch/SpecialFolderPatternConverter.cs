namespace Ixdevia.Enterprise.OnlinePatch
{
    using System;
    using System.IO;
    using log4net.Util;

    /// <summary>
    /// PatternConverter to get special folder path.
    /// </summary>
    public class SpecialFolderPatternConverter : PatternConverter
    {
        /// <summary>
        /// Convert the special folder pattern value.
        /// </summary>
        /// <param name="writer">
        /// The TextWriter instance.
        /// </param>
        /// <param name="state">
        /// The state.
        /// </param>
        protected override void Convert(TextWriter writer, object state)
        {
            // Option is the text in braces after the converter's pattern name, matched
            // case-insensitively against Environment.SpecialFolder names; an unknown or empty name
            // makes Enum.Parse throw.
            Environment.SpecialFolder folder = (Environment.SpecialFolder)Enum.Parse(typeof(Environment.SpecialFolder), Option, true);

            // A folder that does not exist on this machine yields an empty path.
            writer.Write(Environment.GetFolderPath(folder));
        }
    }
}
