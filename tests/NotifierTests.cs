/*
 * Exercises the notifier application: a debug run of NotifierApplication.exe, the update manager
 * form reacting to MockNotifierState, the tray menu's Exit item, the console CommandParser, and
 * the Strings lookups. The test class is itself the IConsoleOutput handed to the parser, so
 * everything a command prints collects in _lines, where assertions read it by index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Threading;
using Ixdevia.Enterprise.OnlinePatch;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Application;
using Ixdevia.Enterprise.OnlinePatch.NotifierApplication;
using Ixdevia.Enterprise.OnlinePatch.NotifierApplication.Debug;
using Xunit;

namespace UpgradeSystem.Tests
{
    public class NotifierTests : IConsoleOutput
    {
        /// <summary>
        /// One entry per WriteLine call, in call order.
        /// </summary>
        private readonly List<string> _lines = new List<string>();

        public void WriteLine(string format, params object[] args)
        {
            // With no args the format is kept verbatim, so braces in it are never parsed. With
            // args it is formatted, e.g. "{0} {1} {2}" with POS, "two words" and 3 gives "POS two
            // words 3".
            _lines.Add(args.Length == 0 ? format : string.Format(format, args));
        }

        [Fact]
        public void DebugModeStartsTheNotifierWithItsUpdateManager()
        {
            MonoProgram.SeedInstall();
            // The notifier must still be running after five seconds; it is then killed and only
            // this run's log text is returned.
            var log = MonoProgram.RunAndReadLog("NotifierApplication.exe", "--debug", Constants.NotifierLogFilename, 5000);
            Assert.Contains("OlpNotifier - Version", log);
            Assert.Contains("Load update manager dialog", log);
        }

        [Fact]
        public void TheUpdateManagerShowsTheServiceStatus()
        {
            MonoProgram.SeedInstall();
            var state = new MockNotifierState(new FileSystem(), new Clock());
            // Once the state exists the test expects exactly one open FrmUpdateManager; Single
            // throws if there are none or several.
            var manager = System.Windows.Forms.Application.OpenForms.OfType<FrmUpdateManager>().Single();
            // Searches child controls too, and Single requires each looked-up name to be unique on
            // the form.
            Func<string, System.Windows.Forms.Control> control = name => manager.Controls.Find(name, true).Single();
            try
            {
                state.ProductToUpgrade = SupportedProduct.POS;
                // Each assertion follows straight after a status is set, so the form must update
                // as the setter runs.
                state.ApplicationStatus = UpgraderApplicationStatus.Downloading;
                Assert.Equal("Pause", control("btnDownload").Text);
                state.ApplicationStatus = UpgraderApplicationStatus.Paused;
                Assert.Equal("Resume", control("btnDownload").Text);
                Assert.True(control("btnCancel").Visible);

                state.ApplicationStatus = UpgraderApplicationStatus.Unknown;
                Assert.Equal(Strings.Get("UnableToConnect"), control("lblUpdateProgressString").Text);
                Assert.False(control("btnCheckNow").Enabled);
                state.ApplicationStatus = UpgraderApplicationStatus.RemoteUpgradeInProgress;
                Assert.Equal(Strings.Get("UpgradeInProgressOnDBMS"), control("lblUpdateProgressString").Text);

                // The tray menu's last item quits the notifier.
                var menu = new NotifierContextMenu(state);
                var quit = false;
                menu.Exit += (sender, args) => quit = true;
                menu.Refresh();
                // Reads the private _contextMenu field by reflection; if the field is renamed,
                // GetField returns null and the test fails.
                var items = ((System.Windows.Forms.ContextMenu)typeof(NotifierContextMenu).GetField("_contextMenu", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(menu)).MenuItems;
                Assert.Equal("Exit", items[items.Count - 1].Text);
                // PerformClick raises the menu's Exit event, which the handler above records.
                items[items.Count - 1].PerformClick();
                Assert.True(quit);
            }
            finally
            {
                manager.Close();
            }
        }

        [Fact]
        public void ConsoleCommandsTakeQuotedArgumentsAndReportWhatIsWrong()
        {
            var parser = new CommandParser<string>("state", this);
            parser.AddCommand(new HelpCommand<string>(parser));
            parser.AddCommand(new AdHocCommand<string>("product", "p")
            {
                Handler = (output, getter, state) => output.WriteLine("{0} {1} {2}",
                    getter.EnumArg<SupportedProduct>("product", x => (SupportedProduct)x), getter.Arg("note"), getter.OptionalInt("count"))
            });

            // The asserts read every second line, so each of these six commands is expected to
            // print two lines, with the checked one first. "P" reaches "product" regardless of
            // case, and the quoted words form one argument. The number 7 goes through the cast
            // lambda to POS, and an absent optional count prints as empty. A missing note, an
            // unparsable product 3, a non-integer count and an unknown command each give their own
            // message.
            parser.HandleCommand("P pos \"two words\" 3");
            parser.HandleCommand("product 7 note");
            parser.HandleCommand("product POS");
            parser.HandleCommand("product 3 note");
            parser.HandleCommand("product pos note x");
            parser.HandleCommand("nosuch");

            Assert.Equal("POS two words 3", _lines[0]);
            Assert.Equal("POS note ", _lines[2]);
            Assert.Equal("Expected parameter \"note\"", _lines[4]);
            Assert.StartsWith("Could not parse", _lines[6]);
            Assert.Equal("Expected int value for parameter \"count\"", _lines[8]);
            Assert.Equal("Unknown command \"nosuch\"", _lines[10]);
        }

        [Fact]
        public void StringsFallBackToTheBuiltInEnglishText()
        {
            // de-CH has no strings of its own here, so lookups give the built-in English text and
            // an unknown key gives null.
            Strings.SetLanguage(new CultureInfo("de-CH"));
            Assert.Equal("Version 7.1 is available.", Strings.Get("VersionAvailable", "7.1"));
            Assert.Equal("Last checked:", Strings.Get("lblCheckString.Text"));
            Assert.Equal("Point of Sale", Strings.ProductName(SupportedProduct.POS));
            Assert.Null(Strings.Get("NoSuchString"));
        }
    }
}
