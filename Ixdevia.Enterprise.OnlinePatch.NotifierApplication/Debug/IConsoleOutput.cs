/*
 * Line output that commands write to, taking a format string and arguments.
 */
namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication.Debug
{
    public interface IConsoleOutput
    {
        void WriteLine(string format, params object[] args);
    }
}
