/*
 * Deletes dated log files older than three months for four fixed log prefixes, at most once per
 * hour of the injected clock. For each prefix, CleanUp lists files in the log directory, walks
 * them in name order, and deletes those whose name date falls before the cutoff. A pass stops once
 * thirty matching files remain or twenty have been deleted, and errors are logged rather than
 * thrown.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Log;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService
{
  /// <summary>
  /// Cleans up old log files in a configurable manner
  /// </summary>
  public class LogCleaner
  {
    private static readonly ITracer Log = new OnlinePatchTrace("LogCleaner", "LogCleaner");
    /// <summary>
    /// The greedy prefix group makes the last yyyy-MM-dd run in a name the one used. The pattern is
    /// not anchored, so trailing text after the date and optional ".N" is allowed.
    /// </summary>
    private static readonly Regex   DateRegex = new Regex(@"(?<prefix>.*)(?<year>\d\d\d\d)-(?<month>\d\d)-(?<day>\d\d)(?<number>\.\d+)?");

    private readonly IFileSystem _disk;
    private readonly IClock      _clock;

    /// <summary>
    /// MinValue makes the first CleanUpLogs call always run.
    /// </summary>
    private DateTime _lastCheck = DateTime.MinValue;

    private const int MaxDeletionBatch = 20;
    private const int MonthsToRetain   = 3;
    private const int MinFilesToRetain = 30;

    /// <summary>
    /// Construct an instance of the LogCleaner
    /// </summary>
    public LogCleaner(IFileSystem disk, IClock clock)
    {
      if (disk == null)
        throw new ArgumentNullException("disk");

      if (clock == null)
        throw new ArgumentNullException("clock");

      _disk  = disk;
      _clock = clock;
    }

    /// <summary>
    /// Cleans up old log files of each known type.
    /// To prevent constant disk activity the cleanup routine won't run more than once per hour
    /// </summary>
    public void CleanUpLogs()
    {
      // If the clock moves backwards the difference is negative, so runs stay skipped until an
      // hour past the stored time.
      if ((_clock.LocalNow - _lastCheck).TotalHours < 1.0)
        return;

      // set this before running the cleanup in case a previous run crashed and didn't finish
      _lastCheck = _clock.LocalNow;

      // The cutoff is midnight of the day three months back; strict less-than keeps files dated on
      // that day.
      DateTime cutoffDate = _clock.LocalNow.AddMonths(-MonthsToRetain).Date;

      CleanUp(Constants.LogsPath, Constants.UpgradeServiceLogFilename, cutoffDate);
      CleanUp(Constants.LogsPath, Constants.UpgradeWorkerLogFilename, cutoffDate);
      CleanUp(Constants.LogsPath, Constants.NotifierLogFilename, cutoffDate);
      CleanUp(Constants.LogsPath, Constants.WatchdogLogFilename, cutoffDate);
    }

    private void CleanUp(string logDirectory, string logPrefix, DateTime cutoffDate)
    {
      if (string.IsNullOrEmpty(logDirectory))
        throw new ArgumentException("logDirectory is missing");

      if (string.IsNullOrEmpty(logPrefix))
        throw new ArgumentException("logPrefix is missing");

      if (!_disk.DirectoryExists(logDirectory))
        return;

      var wildcard = string.Format(CultureInfo.InvariantCulture, "{0}.*", logPrefix);
      var files = _disk.DirectoryGetFiles(logDirectory, wildcard);

      int fileCount = files.Length;
      int deleted = 0;

      try {
        foreach (var file in files.OrderBy(x => x)) {
          // fileCount includes undated matches, so 35 matching files allow at most 5 deletions.
          if (fileCount <= MinFilesToRetain) break; // don't go below the minimum

          var filename = Path.GetFileName(file);
          var date     = ExtractDate(filename);

          if (date == null || !filename.StartsWith(logPrefix)) continue;

          if (date.Value < cutoffDate) {
            _disk.FileDelete(file);
            fileCount--;
            deleted++;
          }

          // Older files left over wait for the next hourly run.
          if (deleted >= MaxDeletionBatch)
            break;
        }

        if (deleted > 0)
          Log.Debug("Cleaned up {0} old {1} files (cutoff date {2})", deleted, logPrefix, cutoffDate);
      } catch (Exception ex) {
        // An error, such as an impossible date in a name, ends only this prefix's pass; the
        // remaining prefixes still run.
        Log.Error("Error cleaning logs: {0}", ex.Message);
      }
    }

    private static DateTime? ExtractDate(string filename)
    {
      var re = DateRegex.Match(filename);

      if (!re.Success)
        return null;

      // new DateTime throws for a month or day out of range; CleanUp catches it.
      return new DateTime(int.Parse(re.Groups["year"].Value),
                          int.Parse(re.Groups["month"].Value),
                          int.Parse(re.Groups["day"].Value));
    }
  }
}
