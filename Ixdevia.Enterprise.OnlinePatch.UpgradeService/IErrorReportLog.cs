using log4net;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService
{
    ///<summary>
    /// Responsible for keeping track of errors that occured over the course of an upgrade
    ///</summary>
    public interface IErrorReportLog
    {
        /// <summary>
        /// Either argument may carry the error for its side, installer or database.
        /// </summary>
        void Write(string installerError, string databaseError);
    }
}
