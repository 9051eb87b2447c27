/*
 * Turns a typed console line into a call on a registered command. AddCommand files each command
 * under every one of its names in a case-insensitive lookup. HandleCommand splits the line into
 * words, finds the first word in that lookup, and invokes the matching command with the shared
 * state object and a ParameterGetter over the words. Any exception raised while handling a line is
 * written to the output instead of reaching the caller. A blank line follows each line that yields
 * at least one word.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication.Debug
{
    public class CommandParser<T> where T : class
    {
        private readonly T _state;
        private readonly IConsoleOutput _output;
        /// <summary>
        /// Names are compared case-insensitively with the invariant culture, so "Help" and "help"
        /// hit the same entry; one command can sit under several keys.
        /// </summary>
        private readonly Dictionary<string, ICommand<T>> _lookup = new Dictionary<string, ICommand<T>>(StringComparer.InvariantCultureIgnoreCase);

        public CommandParser(T state, IConsoleOutput output)
        {
            if (state == null) throw new ArgumentNullException("state");
            if (output == null) throw new ArgumentNullException("output");

            _state = state;
            _output = output;
            Commands = new List<ICommand<T>>();
        }

        /// <summary>
        /// Holds each registered command once, in registration order, however many names it has;
        /// the per-name mapping lives in _lookup.
        /// </summary>
        public List<ICommand<T>> Commands { get; private set; }

        /// <summary>
        /// Returns null instead of throwing when no command has the name.
        /// </summary>
        public ICommand<T> GetCommandOrDefault(string name)
        {
            ICommand<T> res;
            if (!_lookup.TryGetValue(name, out res))
            {
                return null;
            }

            return res;
        }

        public void AddCommand(ICommand<T> command)
        {
            if (command == null) throw new ArgumentNullException("command");

            // On a clashing name the exception is thrown after the command's earlier names are
            // already in the lookup, and the command is not added to Commands.
            foreach (var name in command.Names)
            {
                if (_lookup.ContainsKey(name))
                {
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "There is already a \"{0}\" command defined", name));
                }

                _lookup.Add(name, command);
            }

            Commands.Add(command);
        }

        public void HandleCommand(string line)
        {
            // ConsoleCommandException messages are shown bare; any other exception is shown with
            // its full ToString text.
            try
            {
                if (string.IsNullOrEmpty(line))
                {
                    return;
                }

                var parts = SplitArgs(line);
                if (parts.Count == 0)
                {
                    return;
                }

                var name = parts[0];
                ICommand<T> command;
                if (!_lookup.TryGetValue(name, out command))
                {
                    _output.WriteLine("Unknown command \"{0}\"".F(name));
                }
                else
                {
                    // parts still holds the command name at index 0; ParameterGetter starts
                    // reading at index 1.
                    var getter = new ParameterGetter(parts);
                    command.Invoke(_output, getter, _state);
                }
            }
            catch (ConsoleCommandException cce)
            {
                _output.WriteLine(cce.Message);
            }
            catch (Exception ex)
            {
                _output.WriteLine("{0}", ex);
            }

            // The early returns for empty or word-less lines skip this separator.
            _output.WriteLine("");
        }

        /// <summary>
        /// Splits on spaces only, so tabs stay inside words; a double-quoted run becomes one word
        /// with its spaces kept, and the quotes are dropped. Example: set "a b" c gives [set, a b,
        /// c]. A quote also joins letters before it, so ab"c d" gives the single word "abc d".
        /// </summary>
        private static List<string> SplitArgs(string line)
        {
            var res = new List<string>();

            var current = new StringBuilder();
            var inQuotes = false;

            foreach (var ch in line)
            {
                switch (ch)
                {
                    case '"':
                        if (inQuotes)
                        {
                            inQuotes = false;
                            // An empty quoted pair adds no word, so an empty argument cannot be
                            // passed.
                            if (current.Length > 0)
                            {
                                res.Add(current.ToString());
                                current.Length = 0;
                            }
                        }
                        else
                        {
                            inQuotes = true;
                        }

                        break;
                    case ' ':
                        if (inQuotes)
                        {
                            current.Append(ch);
                        }
                        else
                        {
                            if (current.Length > 0)
                            {
                                res.Add(current.ToString());
                                current.Length = 0;
                            }
                        }
                        break;
                    default:
                        current.Append(ch);
                        break;
                }
            }

            // Flushes the last word, including an unterminated quoted run.
            if (current.Length > 0)
            {
                res.Add(current.ToString());
            }

            return res;
        }
    }
}
