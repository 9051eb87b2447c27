using System.Collections.Generic;
using System.Text;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService
{
  /// <summary>
  /// Utilities for splitting and combining command lines
  /// </summary>
  public static class ArgumentSplitter
  {
    /// <summary>
    /// Split a string by character and allow escaping quotes with backslashes
    /// </summary>
    public static IEnumerable<string> Split(string args)
    {
      var sb = new StringBuilder();
      bool quoted = false;

      // Quotes and escaping backslashes are kept in each piece; Unquote strips them afterwards.
      for (int i = 0; i < args.Length; i++) {
        var c = args[i];

        if (c == '"') {
          sb.Append(c);
          quoted = !quoted;
        } else if (c == '\\') {
          sb.Append(c);
          if (i != args.Length - 1 && args[i + 1] == '"') {
            sb.Append('"');
            i++;
          }
        } else if (c == ' ') {
          // Each unquoted space ends a piece, so two spaces in a row yield an empty string.
          if (!quoted) {
            yield return sb.ToString();
            sb.Length = 0;
          } else {
            sb.Append(c);
          }
        } else {
          sb.Append(c);
        }
      }

      if (sb.Length > 0)
        yield return sb.ToString();
    }

    public static string Combine(string[] parts)
    {
      return string.Join(" ", parts);
    }

    public static string Quote(string s)
    {
      // Only escapes quotes; no surrounding quotes are added and backslashes before quotes are not
      // doubled.
      return s.Replace("\"", "\\\"");
    }

    /// <summary>
    /// Unquotes/decodes a command line argument.
    /// </summary>
    public static string Unquote(string arg)
    {
      if (string.IsNullOrEmpty(arg))
        return arg;

      arg = arg.Trim();

      var sb = new StringBuilder();

      for (int i = 0; i < arg.Length; i++) {
        var c = arg[i];

        // Drops only a quote at the very first or last position; an inner unescaped quote is kept.
        if (i == 0 || i == arg.Length - 1) {
          if (c == '\"')
            continue;
        }

        if (c == '\\') {
          // keep a trailing backslash as it is
          if (i == arg.Length - 1) {
            sb.Append(c);
            continue;
          }

          // otherwise bring through the next character, but if it
          // appeared to be escaping a quotation mark then omit the backslash
          // as well
          i++;
          var nextChar = arg[i];

          // A backslash before any other character is kept, so "a\\b" keeps both characters.
          if (nextChar != '\"')
            sb.Append('\\');
          sb.Append(nextChar);
        } else {
          sb.Append(c);
        }
      }

      return sb.ToString();
    }
  }
}
