/*
 * Reads a command's arguments one at a time, in order, from the word list CommandParser builds,
 * skipping the first word, which is the command name. Every reader advances one shared cursor, so
 * a command must ask for its arguments in the order they are typed. Required readers throw
 * ConsoleCommandException naming the parameter when the word is missing or fails to parse, and
 * CommandParser prints that message as plain text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication.Debug
{
    public class ParameterGetter
    {
        private readonly string[] _parts;

        static ParameterGetter()
        {
            // A getter with no words: every required read throws and Optional returns "".
            Empty = new ParameterGetter(new string[0]);
        }

        public static ParameterGetter Empty { get; private set; }

        /// <summary>
        /// Starts at 1 because index 0 holds the command name.
        /// </summary>
        private int _index = 1;

        public ParameterGetter(IEnumerable<string> parts)
        {
            // ToArray copies the words, so later changes to the source sequence do not affect this
            // getter.
            _parts = parts.ToArray();
        }

        public string Arg(string name)
        {
            if (_index >= _parts.Length)
            {
                throw new ConsoleCommandException("Expected parameter \"{0}\"".F(name));
            }

            // The cursor moves only when a word exists, so a missing argument leaves it unchanged.
            return _parts[_index++];
        }

        public int Int(string name)
        {
            var arg = Arg(name);

            int res;
            // Parses with the current culture; "12.5" or a value beyond the int range fails. The
            // cursor has already moved past the word by then.
            if (!int.TryParse(arg, out res))
            {
                throw new ConsoleCommandException("Expected int value for parameter \"{0}\"".F(name));
            }

            return res;
        }

        public long Long(string name)
        {
            var arg = Arg(name);

            long res;
            if (!long.TryParse(arg, out res))
            {
                throw new ConsoleCommandException("Expected long value for parameter \"{0}\"".F(name));
            }

            return res;
        }

        /// <summary>
        /// A missing word gives null, but a present non-numeric word throws instead of counting as
        /// missing.
        /// </summary>
        public int? OptionalInt(string name)
        {
            var arg = Optional();
            if (string.IsNullOrEmpty(arg))
            {
                return null;
            }

            int res;
            if (!int.TryParse(arg, out res))
            {
                throw new ConsoleCommandException("Expected int value for parameter \"{0}\"".F(name));
            }

            return res;
        }

        public string Optional()
        {
            return _index >= _parts.Length ? "" : _parts[_index++];
        }

        public DateTime DateTime(string name)
        {
            var arg = Arg(name);

            DateTime res;
            // Uses the current culture, so the accepted date formats depend on machine settings.
            if (!System.DateTime.TryParse(arg, out res))
            {
                throw new ConsoleCommandException("Expected date-time value for parameter \"{0}\"".F(name));
            }

            return res;
        }

        /// <summary>
        /// Accepts either a number or a name. A number goes through fromInt and is kept only if the
        /// enum defines it: with values 0 and 1 defined, "2" falls through to the error. A name is
        /// matched case-insensitively.
        /// </summary>
        public T EnumArg<T>(string name, Func<int, T> fromInt)
        {
            var arg = Arg(name);
            T res;

            int intValue;
            if (int.TryParse(arg, out intValue))
            {
                res = fromInt(intValue);
                if (Enum.IsDefined(typeof(T), res))
                {
                    return res;
                }
            }
            else
            {
                try
                {
                    res = (T)Enum.Parse(typeof(T), arg, true);
                    return res;
                }
                catch
                {
                    // nothing, not parsed
                }
            }

            // Placeholder {3} is the newline, so the list of valid values starts on its own line,
            // one "number - name" pair per line, each indented two spaces.
            throw new ConsoleCommandException(
                "Could not parse \"{0}\" as {1}. Valid values:{3}  {2}".F(
                    arg,
                    typeof(T).Name,
                    string.Join(Environment.NewLine + "  ", Enum.GetValues(typeof(T)).Cast<T>().Select(x => "{0} - {1}".F(Convert.ToInt32(x), x)).ToArray()),
                    Environment.NewLine
                    ));
        }
    }
}
