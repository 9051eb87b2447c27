/*
 * Console entry point that configures log4net, builds the service objects, runs
 * LegacyCleanupUtil.RemoveLegacyInstallations with them, and turns the outcome into the process
 * exit code.
 */
using System;
using System.IO;
using System.Configuration;
using log4net.Config;
using Ixdevia.Enterprise.OnlinePatch;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Log;

namespace Torbevia.Enterprise.OnlinePatch.LegacyCleanup
{
    internal static class Program
    {
        private static readonly ITracer Log = new OnlinePatchTrace("LegacyCleanup", "LegacyCleanup");

        private static int Main()
        {
            OnlinePatchTrace.LoggerName = "LegacyCleanupLogger";
            // This runs outside the try block, so if the config path or configuration fails, the
            // exception is not caught here and exit code 1 is not returned.
            XmlConfigurator.Configure(new FileInfo(ConfigurationManager.AppSettings["log4net-config-file"]));

            try
            {
                var fileSystem = new FileSystem();
                var osEnvironment = new OlpEnvironment();
                var processController = new ProcessController();
                var olpReg = new OlpRegistry(fileSystem);
                var sessionInfoProvider = new SessionInfoProvider();
                LegacyCleanupUtil.RemoveLegacyInstallations(osEnvironment, processController, olpReg, sessionInfoProvider, fileSystem);
                return 0;
            }
            catch (Exception x)
            {
                // Any exception from building the services or from the cleanup is logged and
                // mapped to exit code 1; a normal return gives 0.
                Log.Error("Unhandled exception in LegacyCleanup: {0}", x);
                return 1;
            }
        }
    }
}
