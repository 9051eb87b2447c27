/*
 * Reports the number of client terminals and this terminal's name.
 */
namespace Ixdevia.Enterprise.OnlinePatch
{
    public interface ITerminalStorage
    {
        int TotalClientTerminals { get; }

        string TerminalName { get; }

    }
}
