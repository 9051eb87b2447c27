using System;

namespace Ixdevia.Enterprise.OnlinePatch.Log
{
    /// <summary>
    /// Provides access to the indentation of trace events to allow
    ///  the trace output to be more easily human readable
    /// </summary>
    public static class TracingIndentationManager
    {
        /// <summary>
        /// ThreadStatic gives each thread its own depth, which starts at 0. A field initialiser
        /// would run on only one thread.
        /// </summary>
        [ThreadStatic]
        private static int _indentLevel;

        public static void Indent()
        {
            _indentLevel++;
        }

        public static void Unindent()
        {
            _indentLevel--;

            // Extra Unindent calls stop at 0 and never go negative.
            if (_indentLevel < 0)
            {
                _indentLevel = 0;
            }
        }

        public static string GetIndent()
        {
            return new string(' ', _indentLevel);
        }
    }
}
