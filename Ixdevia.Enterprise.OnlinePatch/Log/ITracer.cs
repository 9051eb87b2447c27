namespace Ixdevia.Enterprise.OnlinePatch.Log
{
    /// <summary>
    /// Writes formatted trace messages at each severity; each call returns the formatted text.
    /// </summary>
    public interface ITracer
    {
        string Debug(string format, params object[] arguments);
        string Info(string format, params object[] arguments);
        string Warn(string format, params object[] arguments);
        string Error(string format, params object[] arguments);
        string Fatal(string format, params object[] arguments);

        Disposer DebugScoped(string format, params object[] arguments);
        Disposer InfoScoped(string format, params object[] arguments);
    }
}
