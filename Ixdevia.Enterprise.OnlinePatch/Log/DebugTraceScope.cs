using System;
using System.Diagnostics;

namespace Ixdevia.Enterprise.OnlinePatch.Log
{
	/// <summary>
	/// Scope implementation that sits within a using statement to provide automatic indentation scoping for trace code
	/// </summary>
	public sealed class DebugTraceScope : IDisposable
	{
		/// <summary>
		/// This scope only unindents and logs on dispose; the matching indent has to happen
		/// elsewhere when the scope is created.
		/// </summary>
		private readonly OnlinePatchTrace _trace;
		private readonly Stopwatch _stopwatch;
		private readonly string _message;

		internal DebugTraceScope(OnlinePatchTrace trace, string message)
		{
			if (trace == null) throw new ArgumentNullException("trace");
			_trace = trace;

			_stopwatch = Stopwatch.StartNew();
			_message = message ?? "";
		}

		/// <summary>
		/// If set, we write it out in the unindent statement. This allows us to think about results
		/// and to log them afterwards.
		/// </summary>
		public object Result { get; set; }

		public void Dispose()
		{
			// The unindent happens before the finish line is written, so that line lines up with
			// the opening message.
			TracingIndentationManager.Unindent();
			if (Result != null)
				_trace.Debug("Finished {0} in {1} ms = {2}", _message, _stopwatch.ElapsedMilliseconds, Result);
			else
				_trace.Debug("Finished {0} in {1} ms", _message, _stopwatch.ElapsedMilliseconds);
		}
	}
}
