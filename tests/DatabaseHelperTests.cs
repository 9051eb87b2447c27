/*
 * Runs DatabaseHelper against the SQL Server fixture's seeded database and the registry values
 * that locate it. The tests cover employee lists and upgrade rights, terminal and database facts,
 * reading, writing and missing settings, and the creation of terminal logins. Expected values such
 * as the Manager employee, the serial number, the data path and the AuditTrail process come from
 * that seeded data. One test removes registry credentials and restores the sa login in a finally
 * block, so later tests connect as before.
 */
using System.Data.SqlClient;
using Ixdevia.Enterprise.OnlinePatch;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Microsoft.Win32;
using Xunit;

namespace UpgradeSystem.Tests
{
    [Collection("SQL Server")]
    public class DatabaseHelperTests
    {
        /// <summary>
        /// Injected by xUnit through the collection; used only for an admin connection and to
        /// restore the sa login.
        /// </summary>
        private readonly SqlServerFixture _server;
        /// <summary>
        /// The helper finds its database and credentials through OlpRegistry, so a test that
        /// changes those registry values must put them back.
        /// </summary>
        private readonly DatabaseHelper _database = new DatabaseHelper(new OlpRegistry(new FileSystem()), new OlpEnvironment(), new Clock());

        public DatabaseHelperTests(SqlServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void EmployeesAndUpgradeRightsFollowTheSecurityTables()
        {
            Assert.Equal(new[] { "Manager" }, _database.GetSortedEmployees());
            // Only the pair "1234"/"Manager" is granted. Another pair, an unmatched code for
            // Manager, and an empty code all give false.
            Assert.True(_database.HasUpgradeRights("1234", "Manager"));
            Assert.False(_database.HasUpgradeRights("5678", "Cashier"));
            Assert.False(_database.HasUpgradeRights("9999", "Manager"));
            Assert.False(_database.HasUpgradeRights("", "Manager"));
        }

        [Fact]
        public void TerminalsAndDatabaseFacts()
        {
            Assert.Equal(System.Environment.MachineName, _database.TerminalName);
            Assert.Equal(1, _database.TotalClientTerminals);
            Assert.Equal("/var/opt/pos/Data", _database.DatabaseFilePath);
            Assert.True(_database.DoesTableExist("CommunicationProcess"));
            Assert.False(_database.DoesTableExist("Payments"));
        }

        [Fact]
        public void SettingsAreReadWrittenAndMissingOnesReported()
        {
            Assert.Equal("123456789012", _database.Read<string>("LicenseServer.SerialNumber"));
            Assert.Equal(60, _database.Read<int>("CommunicationServer.HeartbeatTimeSeconds"));
            // A missing setting throws from Read<T> but gives false from TryRead.
            Assert.Throws<SettingNotFoundException>(() => _database.Read<string>("No.Such.Setting"));
            string missing;
            Assert.False(_database.TryRead("No.Such.Setting", out missing));

            int active;
            // The second write replaces the first rather than adding a row. Writing null makes the
            // setting count as missing: Read with a default returns 7, and TryRead returns false.
            _database.Write("OnlinePatch.TestValue", 5);
            _database.Write("OnlinePatch.TestValue", 6);
            Assert.Equal(6, _database.Read<int>("OnlinePatch.TestValue"));
            _database.Write<string>("OnlinePatch.TestValue", null);
            Assert.Equal(7, _database.Read("OnlinePatch.TestValue", 7));
            Assert.False(_database.TryRead("OnlinePatch.TestValue", out active));

            // Reuses active as the out variable; the process's IsActive value comes back as the
            // int 1.
            Assert.True(_database.TryReadCommunicationProcessIsActive("AuditTrail", out active));
            Assert.Equal(1, active);
            Assert.False(_database.TryReadCommunicationProcessIsActive("NoSuchProcess", out active));
        }

        [Fact]
        public void TerminalCredentialsCreatedOnTheFirstConnectionWorkOnTheSecond()
        {
            var registry = new OlpRegistry(new FileSystem());
            using (var database = Registry.LocalMachine.CreateSubKey(RegistryKeys.RegistryDatabaseKeyPath))
            {
                // With both credential values deleted, the first read fails with a SqlException.
                // It still leaves new credentials in the registry: a username starting "sc" and a
                // password encrypted under SecureAccessKey.
                database.DeleteValue("TerminalUsername");
                database.DeleteValue("TerminalPassword");
            }
            try
            {
                var login = Assert.Throws<SqlException>(() => _database.Read<string>("LicenseServer.SerialNumber"));
                Assert.Equal(18456, login.Number);
                var username = registry.TerminalUsername;
                string password;
                CredentialCrypto.DecryptString(registry.TerminalPassword, out password, SecureAccess.SecureAccessKey);
                Assert.StartsWith("sc", username);

                using (var admin = _server.OpenAdmin())
                {
                    // Creates that very login with the decrypted password, so the helper's stored
                    // credentials become valid.
                    new SqlCommand(string.Format("CREATE LOGIN [{0}] WITH PASSWORD = '{1}', DEFAULT_DATABASE=master", username, password), admin).ExecuteNonQuery();
                }

                // The pool keeps a failed login's error for a while; a new attempt must reach the server.
                SqlConnection.ClearAllPools();
                // The read succeeds and the username is unchanged, so the helper reuses the stored
                // credentials instead of creating new ones.
                Assert.Equal("123456789012", _database.Read<string>("LicenseServer.SerialNumber"));
                Assert.Equal(username, registry.TerminalUsername);
            }
            finally
            {
                // Runs even on failure, so later tests connect with the sa login again.
                using (var database = Registry.LocalMachine.CreateSubKey(RegistryKeys.RegistryDatabaseKeyPath))
                {
                    SqlServerFixture.UseSaLogin(database);
                }
            }
        }

        [Fact]
        public void CreateTerminalAccountConfirmsTheSaLogin()
        {
            // The right sa password passes; a wrong one makes CreateTerminalAccount throw
            // InvalidOperationException.
            _database.CreateTerminalAccount("sa", SqlServerFixture.SaPassword);
            Assert.Throws<System.InvalidOperationException>(() => _database.CreateTerminalAccount("sa", "wrong"));
        }
    }
}
