/*
 * Turns the program's argument array into a run mode, an upgrade target and a console-logging
 * flag, which callers read from the properties after construction. Arguments are upper-cased with
 * the invariant culture before matching, so flags are case-insensitive, and they are scanned left
 * to right, so a later mode flag overrides an earlier one; unrecognised arguments are ignored.
 */
using System;
using System.Globalization;
using Ixdevia.Enterprise.OnlinePatch.Application;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService
{
  public class CommandLineOptions
  {
    public enum RunMode
    {
      Default,
      Console,
      Service,
      UpgradeWorker,
      PrintUsage
    }

    public RunMode Mode { get; private set; }
    public Application.Mode UpgradeWorkerServiceMode { get; private set; }
    public SupportedProduct ProductToUpgrade { get; private set; }
    public bool LogToConsole { get; private set; }

    public CommandLineOptions(string[] args)
    {
      Mode = RunMode.Default;

      for (int i = 0; i < args.Length; i++)
      {
        string argument = args[i];

        switch (argument.ToUpperInvariant())
        {
          case "-H":
          case "-HELP":
          case "--HELP":
          case "/?":
            Mode = RunMode.PrintUsage;
            // Returning here leaves any later arguments unread, so help wins over anything after
            // it.
            return;

          case "-CONSOLE":
            Mode = RunMode.Console;
            break;

          case "-SERVICE":
            Mode = RunMode.Service;
            break;

          case "-UPGRADE":
            Mode = RunMode.UpgradeWorker;
            // Needs both a product and a mode after "-upgrade", e.g. "-upgrade POS client".
            if ((i + 2) >= args.Length)
              throw new FormatException(
                "UpgradeService was called with \"-upgrade\" option, but the product & service mode must be specified.");

            try {
              // Enum.Parse is called without ignoreCase, so the product name must match the enum
              // member's case; an unknown name surfaces as FormatException.
              ProductToUpgrade = (SupportedProduct)
                                 Enum.Parse(typeof (SupportedProduct), args[i + 1]);
            } catch (ArgumentException ex) {
              throw new FormatException(string.Format(CultureInfo.InvariantCulture,
                                                      "Could not parse \"{0}\" as a SupportedProduct", args[i + 1]),
                                        ex);
            }
            
            // Any third token other than "client" in any case, such as "server" or "x", gives
            // Server mode.
            UpgradeWorkerServiceMode = Application.Mode.Server;
            if (args[i + 2].ToUpperInvariant() == "CLIENT")
              UpgradeWorkerServiceMode = Application.Mode.Client;
            // The loop index is not advanced past the product and mode tokens, so later iterations
            // test them against the cases above; ordinary values match none.
            break;

          case "-LOG":
            LogToConsole = true;
            break;
        }
      }
    }

    public static void PrintUsage()
    {
      Console.WriteLine(
        @"Usage:
    UpgradeService.exe [options]

Options:
    -h --help /?: Print this help.
    -console: Run as a console-mode program.
    -service: Run as a service
    -log: Print logs to the console (if running in console mode)
    -upgrade <Product>: Run as an upgrade worker for the downloaded patch of the specified product
");
    }
  }
}
