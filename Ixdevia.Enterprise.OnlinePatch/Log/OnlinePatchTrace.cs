/*
 * Formats trace messages and sends each one to up to three outputs: colored console lines filtered
 * by ConsoleLogLevel, the ETW provider, and the named log4net logger when LoggerName is set. Every
 * level method passes through Format and WriteLogMessage, which prefix the text with the shared
 * indentation from TracingIndentationManager. LogicalOp and the scoped methods indent on entry and
 * return a Disposer whose action unindents and reports elapsed time, so scopes must be disposed in
 * nesting order to keep indentation right. The static fields are shared by every instance, while
 * the category names belong to one instance.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing;
using System.Globalization;
using System.Threading;

namespace Ixdevia.Enterprise.OnlinePatch.Log
{
  public class OnlinePatchTrace : ITracer
  {
    /// <summary>
    /// A message reaches the console only when its severity value is at most this level.
    /// TraceEventType values grow as severity falls (Critical 1, Error 2, Warning 4, Information 8,
    /// Verbose 16), so Warning prints Critical, Error and Warning. The default 0 prints nothing.
    /// </summary>
    private static TraceEventType _consoleLogLevel;
    /// <summary>
    /// Incremented atomically to give each LogicalOp a distinct correlation id, even across
    /// threads.
    /// </summary>
    private static int _nextLogicalOp;
    /// <summary>
    /// Stopwatch timestamp of the last console line; zero until the first one is written.
    /// </summary>
    private static long _lastConsoleMessage;
    /// <summary>
    /// Set after the first TypeLoadException from an ETW call and never cleared.
    /// </summary>
    private static bool _etwUnavailable;

    private readonly string _category;
    private readonly string _shortCategory;

    public static string LoggerName
    {
      get; set;
    }

    public static TraceEventType ConsoleLogLevel
    {
      get { return _consoleLogLevel; }
      set { _consoleLogLevel = value; }
    }

    public string Category
    {
      get { return _category; }
    }

    public string ShortCategory
    {
      get { return _shortCategory; }
    }

    public OnlinePatchTrace(string category, string shortCategory)
    {
      _category = category;
      _shortCategory = shortCategory;
    }

    /// <summary>
    /// The empty id makes the overload below create a new activity id, which this overload then
    /// drops.
    /// </summary>
    public Disposer LogicalOp(string format, params object[] arguments)
    {
      var activityId = Guid.Empty;
      return LogicalOp(ref activityId, format, arguments);
    }

    public Disposer LogicalOp(ref Guid activityId, string format, params object[] arguments)
    {
      // An empty id means the caller has no activity yet; the new one is written back through the
      // ref parameter.
      if (activityId == Guid.Empty)
      { 
        activityId = Guid.NewGuid();
      }

      var sw = Stopwatch.StartNew();
      var correlationId = Interlocked.Increment(ref _nextLogicalOp);
      var message = Format(format, arguments);
      if (!string.IsNullOrEmpty(LoggerName))
      {
        Ixdevia.Enterprise.OnlinePatch.Log.Logger.Debug(message, LoggerName);
      }

      // Lambdas cannot capture a ref parameter, so the id goes through a local and is copied back
      // after the ETW call. If ETW is unavailable, the id stays as it was.
      var etwActivityId = activityId;
      var oldGuid = Guid.Empty;
      // StartLogicalOp's return value is kept in oldGuid and handed to StopLogicalOp when the
      // scope is disposed.
      WriteEtw(() => oldGuid = IxdeviaEtwProvider.Instance.StartLogicalOp(
        correlationId, message, null, 0, 0, ref etwActivityId));
      activityId = etwActivityId;

      TracingIndentationManager.Indent();

      // Disposing unindents, reports the stop with elapsed milliseconds to ETW, and logs "Finished
      // ... in N ms" to log4net. No console line is written for the start or the end of a logical
      // operation.
      return new Disposer(
        () =>
        {
          TracingIndentationManager.Unindent();
          WriteEtw(() => IxdeviaEtwProvider.Instance.StopLogicalOp(
            correlationId, message, null, 0, 0, (float)sw.Elapsed.TotalMilliseconds, ref oldGuid));

          var dbgMessage = string.Format(CultureInfo.InvariantCulture, "Finished {0} in {1} ms", message, sw.ElapsedMilliseconds);
          if (!string.IsNullOrEmpty(LoggerName))
          {
            Ixdevia.Enterprise.OnlinePatch.Log.Logger.Debug(dbgMessage, LoggerName);
          }
        });
    }

    public string Debug(string format, params object[] arguments)
    {
      string msg = Format(format, arguments);
      WriteLogMessage(TraceEventType.Verbose, msg);
      return msg;
    }

    /// <summary>
    /// Trace is the most detailed level, written as Verbose like Debug.
    /// </summary>
    public string Trace(string format, params object[] arguments)
    {
      string msg = Format(format, arguments);
      WriteLogMessage(TraceEventType.Verbose, msg);
      return msg;
    }

    public DebugTraceScope DebugScoped(string format, params object[] arguments)
    {
      string msg = Format(format, arguments);
      // Debug formats again with no arguments, so msg passes through unchanged even if it contains
      // braces.
      Debug(msg);
      TracingIndentationManager.Indent();
      return new DebugTraceScope(this, msg);
    }

    public string Info(string format, params object[] arguments)
    {
      string msg = Format(format, arguments);
      WriteLogMessage(TraceEventType.Information, msg);
      return msg;
    }

    public string Warn(string format, params object[] arguments)
    {
      string msg = Format(format, arguments);
      WriteLogMessage(TraceEventType.Warning, msg);
      return msg;
    }

    public string Error(string format, params object[] arguments)
    {
      string msg = Format(format, arguments);
      WriteLogMessage(TraceEventType.Error, msg);
      return msg;
    }

    public string Fatal(string format, params object[] arguments)
    {
      string msg = Format(format, arguments);
      WriteLogMessage(TraceEventType.Critical, msg);
      return msg;
    }

    /// <summary>
    /// The explicit ITracer version returns a Disposer. Because it unindents before writing the
    /// [END] line with elapsed milliseconds, that line aligns with its opening line.
    /// </summary>
    Disposer ITracer.DebugScoped(string format, params object[] arguments)
    {
      var sw = Stopwatch.StartNew();
      string msg = Format(format, arguments);
      WriteLogMessage(TraceEventType.Verbose, msg);
      TracingIndentationManager.Indent();
      return new Disposer(() =>
      {
        TracingIndentationManager.Unindent();
        WriteLogMessage(TraceEventType.Verbose, Format("[END] {0} ({1} ms)", msg, sw.Elapsed.TotalMilliseconds));
      });
    }

    /// <summary>
    /// Same pattern as the debug scope at Information level, so both lines reach a console set to
    /// Information.
    /// </summary>
    Disposer ITracer.InfoScoped(string format, params object[] arguments)
    {
      var sw = Stopwatch.StartNew();
      string msg = Format(format, arguments);
      WriteLogMessage(TraceEventType.Information, msg);
      TracingIndentationManager.Indent();
      return new Disposer(() =>
      {
        TracingIndentationManager.Unindent();
        WriteLogMessage(TraceEventType.Information, Format("[END] {0} ({1} ms)", msg, sw.Elapsed.TotalMilliseconds));
      });
    }

    /// <summary>
    /// Restores the previous foreground color afterwards. The format overload is used only when
    /// arguments are given, so braces in a plain message are not parsed.
    /// </summary>
    private static void WriteLineColor(ConsoleColor color, string message, params object[] arguments)
    {
      var origColor = Console.ForegroundColor;
      Console.ForegroundColor = color;
      if (arguments == null || arguments.Length == 0) Console.WriteLine(message);
      else Console.WriteLine(message, arguments);
      Console.ForegroundColor = origColor;
    }

    private void WriteLogMessage(TraceEventType severity, string messageBody)
    {
      // Replace newlines with escaped variant
      messageBody = messageBody.Replace(System.Environment.NewLine, @"\n");

      // Strip Start/Stop indicators
      severity &= (TraceEventType)0xFF;

      // Any severity outside the five cases leaves the label empty, and the log4net switch below
      // skips it.
      string msgType = "";
      switch (severity)
      {
        case TraceEventType.Critical:
          msgType = "CRITICAL";
          break;
        case TraceEventType.Error:
          msgType = "Error";
          break;
        case TraceEventType.Warning:
          msgType = "Warning";
          break;
        case TraceEventType.Information:
          msgType = "Info";
          break;
        case TraceEventType.Verbose:
          msgType = "Debug";
          break;
      }

      // Read once so the console line, ETW and log4net all use the same indentation.
      var indent = TracingIndentationManager.GetIndent();
      if (severity <= _consoleLogLevel)
      {
        var timestamp = Stopwatch.GetTimestamp();
        // Exchange records this line's time and returns the previous one in one atomic step. A gap
        // of more than 5 seconds since the last console line inserts a blank line first.
        var lastTime = Interlocked.Exchange(ref _lastConsoleMessage, timestamp);
        if (lastTime > 0 && ((float)(timestamp - lastTime) / Stopwatch.Frequency) > 5.0f)
        {
          Console.WriteLine();
        }
        // Example: thread 10 at 14:03:07.250 logging Info prints "0a 14:03:07.250    Info: "
        // followed by the indent, the short category, a space and the body. The label is padded to
        // 7 characters.
        var outMsg = string.Format(CultureInfo.InvariantCulture, "{0:x02} {1:HH:mm:ss.fff} {2}: {3}{4} {5}", 
          Thread.CurrentThread.ManagedThreadId, TraceClock.Clock.LocalNow, msgType.PadLeft(7), indent, _shortCategory, messageBody);
        switch (severity)
        {
          case TraceEventType.Critical:
          case TraceEventType.Error:
            WriteLineColor(ConsoleColor.Red, outMsg);
            break;
          case TraceEventType.Warning:
            WriteLineColor(ConsoleColor.Yellow, outMsg);
            break;
          default:
            Console.WriteLine(outMsg);
            break;
        }
      }

      // ETW and log4net get the indentation inside the body, and ETW is also passed the indent
      // length.
      messageBody = indent + messageBody;
      var etwBody = messageBody;
      WriteEtw(() => IxdeviaEtwProvider.Instance.WriteTrace(severity, _category, "", indent.Length, etwBody));

      // Critical maps to Fatal and Verbose maps to Debug; the other levels keep their names.
      if (!string.IsNullOrEmpty(LoggerName))
      {
        switch (severity)
        {
          case TraceEventType.Critical:
            Ixdevia.Enterprise.OnlinePatch.Log.Logger.Fatal(messageBody, LoggerName);
            break;

          case TraceEventType.Error:
            Ixdevia.Enterprise.OnlinePatch.Log.Logger.Error(messageBody, LoggerName);
            break;

          case TraceEventType.Warning:
            Ixdevia.Enterprise.OnlinePatch.Log.Logger.Warning(messageBody, LoggerName);
            break;

          case TraceEventType.Information:
            Ixdevia.Enterprise.OnlinePatch.Log.Logger.Information(messageBody, LoggerName);
            break;

          case TraceEventType.Verbose:
            Ixdevia.Enterprise.OnlinePatch.Log.Logger.Debug(messageBody, LoggerName);
            break;
        }
      }
    }

    /// <summary>
    /// IxdeviaEtwProvider derives from System.Diagnostics.Eventing.EventProvider, which Mono lacks:
    /// where it cannot load, ETW is skipped from then on and the other outputs still get the message.
    /// </summary>
    private static void WriteEtw(Action write)
    {
      if (_etwUnavailable)
      {
        return;
      }

      try
      {
        write();
      }
      catch (TypeLoadException)
      {
        // Later calls return at once; exceptions of any other type still reach the caller.
        _etwUnavailable = true;
      }
    }

    private static string Format(string format, params object[] arguments)
    {
      try
      {
        // With no arguments the text is returned untouched, so literal braces survive. A bad
        // pattern with arguments does not throw and comes back raw with " <FormatErr>" appended.
        return arguments.Length > 0 ? string.Format(CultureInfo.InvariantCulture, format, arguments) : format;
      }
      catch (FormatException)
      {
        return format + " <FormatErr>";
      }
    }

    /// <summary>
    /// Creates a tracer from the two category names, for use where an ITracer-producing function is
    /// expected.
    /// </summary>
    public static ITracer BitsFactory(string category, string shortCategory)
    {
      return new OnlinePatchTrace(category, shortCategory);
    }
  }
}
