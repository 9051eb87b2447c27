using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Ixdevia.Enterprise.OnlinePatch;
using Microsoft.Win32;
using Xunit;

namespace UpgradeSystem.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in on SQL Server's port with a new database, and points the
    /// registry's live data source at it as "(local)" (the server terminal is the database machine,
    /// as in the README) and its terminal credentials at the seeded sa login.
    /// </summary>
    public sealed class SqlServerFixture : IDisposable
    {
        public const string SaPassword = "StandIn#2026";
        private readonly Process _server;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "sql-standin-" + Guid.NewGuid().ToString("N"));

        public SqlServerFixture()
        {
            Directory.CreateDirectory(_folder);

            var root = MonoProgram.RepositoryRoot();
            var dll = Path.Combine(root, "stubs", "SqlServer", "bin", "Debug", "SqlServerStandIn.dll");
            _server = Process.Start(new ProcessStartInfo("dotnet", string.Format("\"{0}\" {1} \"{2}\"", dll, Port, Path.Combine(_folder, "pos.db")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            _server.StandardOutput.ReadLine();

            using (var database = Registry.LocalMachine.CreateSubKey(RegistryKeys.RegistryDatabaseKeyPath))
            {
                database.SetValue("LiveData", "Test");
                UseSaLogin(database);
            }
            using (var live = Registry.LocalMachine.CreateSubKey(RegistryKeys.RegistryDatabaseKeyPath + @"\Test"))
            {
                live.SetValue("Server", "(local)");
                live.SetValue("Database", "POS");
            }
        }

        public const int Port = 1433;

        /// <summary>
        /// An open connection as the administrator login, for changes no program under test makes.
        /// </summary>
        public System.Data.SqlClient.SqlConnection OpenAdmin()
        {
            var connection = new System.Data.SqlClient.SqlConnection(string.Format("Data Source=127.0.0.1,{0};User Id=sa;Password={1}", Port, SaPassword));
            connection.Open();
            return connection;
        }

        public static void UseSaLogin(RegistryKey database)
        {
            string encrypted;
            CredentialCrypto.EncryptString(SaPassword, out encrypted, SecureAccess.SecureAccessKey);
            database.SetValue("TerminalUsername", "sa");
            database.SetValue("TerminalPassword", encrypted);
        }

        public void Dispose()
        {
            _server.Kill();
            _server.WaitForExit();
            Directory.Delete(_folder, true);
        }
    }

    [CollectionDefinition("SQL Server")]
    public class SqlServerCollection : ICollectionFixture<SqlServerFixture>
    {
    }
}
