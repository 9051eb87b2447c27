using System;
using System.Data.SqlClient;
using System.Globalization;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Log;

namespace Ixdevia.Enterprise.OnlinePatch
{
	public class DataSource
	{
		public DataSource(string server, string catalog)
		{
			// A server of "(LOCAL)" or "(Local)\SQLEXPRESS" keeps its instance part but gets a
			// lower-case "(local)" prefix.
			Server = TransformServer(server);
			Database = catalog;
		}

		public SqlConnection OpenConnection(IOlpRegistry registry, IOlpEnvironment environment, IClock clock)
		{
			string connectionString = BuildConnectionString(registry, environment, clock);
			var connection = new SqlConnection(connectionString);
			connection.Open();
			return connection;
		}

		public string Database { get; private set; }
		public string Server { get; private set; }

		private static string TransformServer(string server)
		{
			// Transform: a leading '(local)' in any casing is normalised to lower case, the rest is kept as it is
			const string localStart = "(local)";

			if (string.Compare(server, localStart, StringComparison.OrdinalIgnoreCase) == 0)
			{
				// The whole thing is the string
				return localStart;
			}

			// A null server would throw here; strings shorter than the prefix are returned as they
			// are.
			if (server.Length > localStart.Length)
			{
				var startOfServer = server.Substring(0, localStart.Length);
				if (string.Compare(startOfServer, localStart, StringComparison.OrdinalIgnoreCase) != 0)
				{
					// No transformation; start of the string is not in desired region
					return server;
				}

				// Replace the start from how it was (likely to be (LoCal)) to the desired '(local)' string
				return localStart + server.Substring(localStart.Length);
			}

			return server;
		}

		private string BuildConnectionString(IOlpRegistry registry, IOlpEnvironment environment, IClock clock)
		{
			string appName = AppDomain.CurrentDomain.FriendlyName;
			// The application name is cut to 128 characters when it is 128 or longer.
			if (127 < appName.Length)
			{
				// Defensive programming in case we are at boundary for a 128 char length field
				appName = appName.Substring(0, 128);
			}

			string username, password;
			var secureAccess = new SecureAccess(registry, environment, clock);
			// Credentials are fetched again each time a connection is built, so every open pays
			// for this lookup.
			secureAccess.GetTerminalCredentials(SecureAccess.SecureAccessKey, out username, out password);
			// Enlist=false: Mono's ServiceHost.Open leaves an ambient transaction on the thread that
			// opens the WCF hosts, and a connection enlisting in it would need MSDTC. No code here
			// uses System.Transactions, so on Windows nothing changes.
			return string.Format(
				CultureInfo.InvariantCulture, 
				"Data Source={0};APP={1};Initial Catalog={2};User Id={3};Password={4};Enlist=false", 
				Server, appName, Database, username, password);
		}
	}
}
