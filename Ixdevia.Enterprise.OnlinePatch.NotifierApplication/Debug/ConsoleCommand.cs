using System;
using System.Globalization;

namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication.Debug
{
    /// <summary>
    /// The short name F is used as format.F(args) throughout the debug console code.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Equivalent to String.Format, with the CultureInfo hard-coded as invariant
        /// </summary>
        /// <param name="format">A format string</param>
        /// <param name="args">Arguments to substitute into the <paramref name="format"/> string</param>
        /// <returns>A formatted string</returns>
        public static string F(this string format, params object[] args)
        {
            // Invariant culture keeps the output identical whatever the user's regional settings
            // are.
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }
    }

    /// <summary>
    /// Only the parameterless and message constructors exist, so an inner exception cannot be
    /// attached.
    /// </summary>
    public class ConsoleCommandException :
#pragma warning disable CA1032 // Implement standard exception constructors
        Exception
#pragma warning restore CA1032 // Implement standard exception constructors
    {
        public ConsoleCommandException()
        {
        }

        public ConsoleCommandException(string message)
            : base(message)
        {
        }
    }
}
