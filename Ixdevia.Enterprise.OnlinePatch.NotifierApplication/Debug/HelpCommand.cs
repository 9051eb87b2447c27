/*
 * Implements the help command. Given a command name, it looks that command up through the parser
 * and prints a framed block with its names, aliases, usage and description. Given no name, it
 * prints one line per command known to the parser, sorted by primary name and padded so the colons
 * line up. Both printers build the whole text in a StringBuilder and pass it as one format
 * argument to WriteLine.
 */
using System;
using System.Linq;
using System.Text;


namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication.Debug
{
    public class HelpCommand<T> : ICommand<T> where T: class
    {
        private readonly CommandParser<T> _parser;

        public HelpCommand(CommandParser<T> parser)
        {
            if (parser == null)
            {
                throw new ArgumentNullException("parser");
            }

            this._parser = parser;
        }

        public string[] Names
        {
            get
            {
                // Sorting, padding and headings all use Names[0], so "help" is the primary name
                // and "?" is listed as an alias.
                return new string[] { "help", "?" };
            }
        }

        public string Usage
        {
            get
            {
                return "[CommandName]";
            }
        }

        public string ShortDescription
        {
            get
            {
                // A null short description makes PrintSummary fall back to the full Description.
                return null;
            }
        }

        public string Description
        {
            get { return "Get the list of all available commands, or detailed info on a specific command"; }
        }

        public void Invoke(IConsoleOutput output, ParameterGetter g, T state)
        {
            string commandName = g.Optional();

            // print help for a specific command
            if (!string.IsNullOrEmpty(commandName))
            {
                var command = _parser.GetCommandOrDefault(commandName);
                if (command == null)
                {
                    // The name is passed as a format argument, so braces in what the user typed
                    // print unchanged.
                    output.WriteLine("Unknown command \"{0}\"", commandName);
                    return;
                }

                PrintDetails(output, command);
            }

            // print summary
            else
            {
                // The default string comparer orders commands by primary name only; aliases play
                // no part.
                var commands = 
                    _parser.Commands.OrderBy(x => x.Names[0]).ToList();

                // If the parser lists no commands, Max throws. Example: with "help" (4) and
                // "status" (6), maxLen is 6.
                int maxLen = commands.Select(x => x.Names[0].Length).Max();

                foreach (var c in commands)
                {
                    PrintSummary(output, c, maxLen);
                }
            }
        }

        static void PrintSummary(IConsoleOutput output, ICommand<T> c, int maxLen)
        {
            var b = new StringBuilder();

            // command names
            b.Append(c.Names[0]);
            // With maxLen 6, "help" gets two spaces, so "help  : " lines up with "status: ".
            int w = maxLen - c.Names[0].Length;
            for (int i = 0; i < w; ++i)
            {
                b.Append(' ');
            }
            b.Append(": ");

            if (!string.IsNullOrEmpty(c.ShortDescription))
            {
                b.Append(c.ShortDescription);
            }
            else
            {
                b.Append(c.Description);
            }

            // For this command, the result is "help  : Get the list... [aliases: ?]".
            if (c.Names.Length > 1)
            {
                b.Append(" [aliases: ");
                b.Append(string.Join(", ", c.Names.Skip(1).ToArray()));
                b.Append(']');
            }

            output.WriteLine("{0}", b.ToString());
        }

        static void PrintDetails(IConsoleOutput output, ICommand<T> c)
        {
            var b = new StringBuilder();
            b.AppendLine("===============");

            // command names
            b.Append(c.Names[0]);
            if (c.Names.Length > 1)
            {
                b.Append(" [aliases: ");
                b.Append(string.Join(", ", c.Names.Skip(1).ToArray()));
                b.Append(']');
            }
            b.AppendLine();
            b.AppendLine("===============");

            // The line is written only when Usage has text, and it is prefixed with the primary
            // name, for example "Usage: help [CommandName]".
            if (!string.IsNullOrEmpty(c.Usage))
            {
                b.Append("Usage: ");
                b.Append(c.Names[0]);
                b.Append(" ");
                b.AppendLine(c.Usage);
            }

            // This blank line comes before the description whether or not a usage line was
            // written.
            b.AppendLine();

            b.Append(c.Description);

            // The built text is passed as an argument, so braces in a Description stay as they are.
            output.WriteLine("{0}", b.ToString());
        }
    }
}
