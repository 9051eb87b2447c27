/*
 * Contract for console commands: Names[0] is the primary name and any others are aliases; the text
 * members feed help.
 */
namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication.Debug
{
    public interface ICommand<T>
    {
        string[] Names { get; }
        string ShortDescription { get; }
        string Description { get; }
        string Usage { get; }

        void Invoke(IConsoleOutput output, ParameterGetter getter, T state);
    }
}
