/*
 * Routes leveled messages to named log4net loggers. Each two-argument overload forwards to its
 * three-argument sibling with a null exception, and that method looks up the logger by name and
 * calls the matching log4net level. ConfigureFromAppConfig replaces any existing log4net setup
 * with the one in the application configuration file.
 */
using log4net;
using System;

namespace Ixdevia.Enterprise.OnlinePatch.Log
{
  // Logger Wrapper class to log4net
  public static class Logger
  {
    static Logger()
    {
    }

    public static void ConfigureFromAppConfig()
    {
      // Resetting first discards the previous configuration, so a repeated call starts over
      // instead of adding to it.
      LogManager.ResetConfiguration();
      log4net.Config.XmlConfigurator.Configure();
    }

    public static void Fatal(string message, string loggerToUse)
    {
      Fatal(message, null, loggerToUse);
    }

    public static void Fatal(string message, Exception ex, string loggerToUse)
    {
      GetLogger(loggerToUse).Fatal(message, ex);
    }

    public static void Error(string message, string loggerToUse)
    {
      Error(message, null, loggerToUse);
    }

    public static void Error(string message, Exception ex, string loggerToUse)
    {
      GetLogger(loggerToUse).Error(message, ex);
    }

    public static void Warning(string message, string loggerToUse)
    {
      Warning(message, null, loggerToUse);
    }

    public static void Warning(string message, Exception ex, string loggerToUse)
    {
      GetLogger(loggerToUse).Warn(message, ex);
    }

    public static void Debug(string message, string loggerToUse)
    {
      Debug(message, null, loggerToUse);
    }

    public static void Debug(string message, Exception ex, string loggerToUse)
    {
      GetLogger(loggerToUse).Debug(message, ex);
    }

    public static void Information(string message, string loggerToUse)
    {
      Information(message, null, loggerToUse);
    }

    public static void Information(string message, Exception ex, string loggerToUse)
    {
      GetLogger(loggerToUse).Info(message, ex);
    }

    private static ILog GetLogger(string loggerToUse)
    {
      // log4net hands back the logger registered under this name and creates one on first request.
      return LogManager.GetLogger(loggerToUse);
    }
  }
}
