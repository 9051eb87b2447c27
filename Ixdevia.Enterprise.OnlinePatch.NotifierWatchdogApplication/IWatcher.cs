/*
 * Contract for one watched item: a periodic check and a name for logs.
 */
namespace Ixdevia.Enterprise.OnlinePatch.NotifierWatchdogApplication
{
    public interface IWatcher
    {
        void Check();
        string Description { get; }
    }
}
