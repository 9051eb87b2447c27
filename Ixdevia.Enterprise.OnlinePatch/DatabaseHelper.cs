/*
 * Runs the SQL Server queries and commands the patching code needs against the live Ixdevia
 * database: employee and upgrade-rights checks, terminal names and counts, the database file
 * folder, connection-pool clearing, terminal login setup, and typed reads and writes of
 * SystemSettings and CommunicationProcess. Most members open a fresh connection through
 * OpenSqlConnection and dispose it before returning, while CreateTerminalAccount builds its own
 * connection string to master. Typed settings pass through TryReadCommandResult for the raw first
 * cell and TryParseResultAs for conversion, and Write upserts a string with an id from
 * GetIdForKey. The query members log SqlException and return an empty or false value, whereas the
 * settings methods and CreateTerminalAccount let failures reach the caller.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Management;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Log;

namespace Ixdevia.Enterprise.OnlinePatch
{

	/// <summary>
	/// DatabaseHelper has the SQl queries that extracts and updates infomation from the Ixdevia Database.
	/// </summary>
	public class DatabaseHelper: IDatabaseHelper, IEmployeePinStorage, ITerminalStorage
	{
		private static readonly OnlinePatchTrace Log = new OnlinePatchTrace("OLP-App-DatabaseHelper", "DbHelper");

		/// <summary>
		/// New settings get an id above this value: GetIdForKey raises any next id at or below it
		/// to 1001.
		/// </summary>
		private const int MeaningfulIdCeiling = 1000;
		/// <summary>
		/// Maximum length written to SystemSettings.Value; longer strings keep only their first 255
		/// characters.
		/// </summary>
		private const int ValueFieldLength = 255;
		private readonly IOlpRegistry _registry;
		private readonly IOlpEnvironment _environment;
		private readonly IClock _clock;

		public DatabaseHelper(IOlpRegistry registry, IOlpEnvironment environment, IClock clock)
						
		{
			if (registry == null) throw new ArgumentNullException("registry");
			if (environment == null) throw new ArgumentNullException("environment");
			if (clock == null) throw new ArgumentNullException("clock");

			_registry = registry;
			_environment = environment;
			_clock = clock;
		}
		/// <summary>
		/// Opens a new connection on every call from the registry's live data source; the caller
		/// owns it and must dispose it.
		/// </summary>
		private System.Data.SqlClient.SqlConnection OpenSqlConnection()
		{
			var dataSource = _registry.LiveDataSource;
			return dataSource.OpenConnection(_registry, _environment, _clock);
		}

		/// <summary>
		/// Returns a list of employee aliases (name of an employee) from the employs table in the Zalmebex's Database.
		/// It returns the aliases of active employees that have a security level and no security access entry 10122.
		/// </summary>
		/// <returns>List of Employee Aliases from Employs Table</returns>
		public List<string> GetSortedEmployees()
		{
			try
			{
				using (System.Data.SqlClient.SqlConnection objConnection = OpenSqlConnection())
				{
					// The left join keeps only the SecurityAccess rows for descriptor 10122, and
					// the ItemID IS NULL filter then keeps active employees with a security level
					// that has no such row, sorted by alias.
					string sqlCommand = "\r\n" +
										"SELECT \r\n" +
										"    [Alias] \r\n" +
										"FROM [employs] emp\r\n" +
										"LEFT OUTER JOIN \r\n" +
										"(\r\n" +
										"    SELECT \r\n" +
										"        ItemId,\r\n" +
										"        SecurityId \r\n" +
										"    FROM SecurityAccess \r\n" +
										"    WHERE SecurityId = 10122\r\n" +
										") seca ON emp.SecurityLevel = seca.[ItemId] \r\n" +
										"WHERE emp.[Active] = 1\r\n" +
										"  AND emp.securitylevel IS NOT NULL \r\n" +
										"  AND seca.ItemID IS NULL \r\n" +
										"ORDER BY emp.Alias ASC\r\n";


					using (System.Data.SqlClient.SqlDataAdapter objSqlDataAdapter = new System.Data.SqlClient.SqlDataAdapter(sqlCommand, objConnection))
					{
						using (System.Data.SqlClient.SqlDataReader objSqlDataReader = objSqlDataAdapter.SelectCommand.ExecuteReader())
						{
							List<string> userList = new List<string>();
							while (objSqlDataReader.Read())
							{
								// Null aliases are skipped because GetString would throw on
								// DBNull.
								if (objSqlDataReader[0] != null && objSqlDataReader[0] != DBNull.Value)
								{
									userList.Add(objSqlDataReader.GetString(0));
								}
							}
							return userList;
						}
					}
				}
			}
			catch (System.Data.SqlClient.SqlException sqlException)
			{
				// A SQL failure yields an empty list, so callers cannot tell an error from having
				// no matching employees.
				Log.Error("Error in GetSortedEmployees: {0}", new object[]{sqlException});
				return new List<string>();
			}
		}

		/// <summary>
		/// This is called when admin wants to upgrade, just before an upgrade starts.
		/// This function checks
		///     - whether pin entered is a valid pin
		///     - if valid pin, whether the user has admin rights 
		///       [Admin rights for Upgrade = SecurityId 10122 or Security On/Off item]
		/// </summary>
		/// <param name="pin"></param>
		/// <param name="alias"></param>
		/// <returns></returns>
		public bool HasUpgradeRights(string pin, string alias)
		{
			// An empty PIN or alias is rejected before any connection is opened.
			if (string.IsNullOrEmpty(pin) || string.IsNullOrEmpty(alias))
				return false;

			try
			{
				using (System.Data.SqlClient.SqlConnection objConnection = OpenSqlConnection())
				{
					// The batch first checks the PIN and alias pair. On a match it counts that
					// employee's access rows for descriptor 10122 if it exists, otherwise for
					// 10005. Without a match it selects 2.
					System.Data.SqlClient.SqlCommand objSqlCommand = new System.Data.SqlClient.SqlCommand("\r\n" +
																						"IF EXISTS (SELECT 1 FROM employs WHERE [Password] = @Pin AND [Alias] = @Alias)\r\n" +
																						"BEGIN\r\n" +
																						"    IF EXISTS (SELECT 1 FROM SecurityDescriptor WHERE ID = 10122) /* CanUpgrade */\r\n" +
																						"    BEGIN\r\n" +
																						"        SELECT COUNT(1) \r\n" +
																						"        FROM employs emp\r\n" +
																						"        INNER JOIN SecurityAccess sa ON emp.SecurityLevel = sa.ItemId\r\n" +
																						"        INNER JOIN SecurityDescriptor sd ON sd.Id = sa.SecurityId\r\n" +
																						"        WHERE [Password] = @Pin AND [Alias] = @Alias AND sd.ID = 10122\r\n" +
																						"    END\r\n" +
																						"    ELSE IF EXISTS (SELECT 1 FROM securityDescriptor WHERE ID = 10005) /* Security On/Off */\r\n" +
																						"    BEGIN\r\n" +
																						"        SELECT COUNT(1) \r\n" +
																						"        FROM employs emp\r\n" +
																						"        INNER JOIN SecurityAccess sa ON emp.SecurityLevel = sa.ItemId\r\n" +
																						"        INNER JOIN SecurityDescriptor sd ON sd.Id = sa.SecurityId\r\n" +
																						"        WHERE [Password] = @Pin AND [Alias] = @Alias AND sd.ID = 10005\r\n" +
																						"    END\r\n" +
																						"END\r\n" +
																						"ELSE\r\n" +
																						"BEGIN\r\n" +
																						"    SELECT 2 -- This value indicates that the PIN number is incorrect\r\n" +
																						"END", objConnection);

					// Both values go in as parameters and are matched against employs.[Password]
					// and [Alias] in every branch of the batch.
					objSqlCommand.Parameters.AddWithValue("Pin", pin);
					objSqlCommand.Parameters.AddWithValue("Alias", alias);

					object adminRightsCount = objSqlCommand.ExecuteScalar();

					int iCount = Convert.ToInt32(adminRightsCount);
					return iCount == 0; //2 meaning incorrect pin number
				}
			}
			catch (System.Data.SqlClient.SqlException sqlException)
			{
				Log.Error("Error in HasUpgradeRights: {0}", new object[]{sqlException});
				return false;
			}
		}

		/// <summary>
		/// It helps to identify the terminal from the list of terminals present in Terminals Table
		/// </summary>
		public string TerminalName //Returns terminal name such as 'Terminal 1','Terminal 2' etc.
		{
			get
			{
				try
				{
					using (System.Data.SqlClient.SqlConnection objConnection = OpenSqlConnection())
					{
						String sqlCommand = "SELECT DISTINCT TerminalName FROM Terminals WHERE NetName = @MachineName";
						System.Data.SqlClient.SqlCommand objSqlCommand = new System.Data.SqlClient.SqlCommand(sqlCommand, objConnection);

						// The lookup key is this machine's name; if several terminal names share
						// the NetName, ExecuteScalar yields only the first row.
						objSqlCommand.Parameters.AddWithValue("MachineName", Environment.MachineName);
						object terminalName = objSqlCommand.ExecuteScalar();
						// No matching row gives null, which Convert.ToString returns as an empty
						// string, the same value the error path returns.
						return Convert.ToString(terminalName);
					}
				}
				catch (System.Data.SqlClient.SqlException sqlException)
				{
					Log.Error("Error in TerminalName.get: {0}", new object[]{sqlException});
					return string.Empty;
				}
			}
		}

		/// <summary>
		/// This is the number of active terminals minus the server terminal.
		/// This will be used for extracting IxdeVia information from the database.
		/// </summary>
		public int TotalClientTerminals
		{
			get
			{
				try
				{
					using (System.Data.SqlClient.SqlConnection objConnection = OpenSqlConnection())
					{
						System.Data.SqlClient.SqlCommand objSqlCommand =
							new System.Data.SqlClient.SqlCommand("SELECT COUNT(DISTINCT TerminalName) FROM Terminals WHERE [Active] = 1", objConnection);

						object count = objSqlCommand.ExecuteScalar();
						// Count of distinct active terminal names, reduced by one only when
						// positive: 4 becomes 3, while 0 stays 0 instead of going negative.
						int terminalsCount = Convert.ToInt32(count);
						// Subtract the server terminal
						if (terminalsCount > 0)
							terminalsCount--;
						return terminalsCount;
					}
				}
				catch (System.Data.SqlClient.SqlException sqlException)
				{
					Log.Error("Error in TotalClientTerminals.get: {0}", new object[]{sqlException});
					return 0;
				}
			}
		}

		/// <summary>
		/// KillDbConnections is called just before the database is backed up.
		/// This function will make sure that backups do not have connection related issues
		/// </summary>
		public void KillDbConnections()
		{
			try
			{
				//The only way to kill the opened connections is to clear the database connection pool.
				var connection = OpenSqlConnection();
				// Closing first returns the connection to its pool. ClearPool then empties the
				// pool for this connection string, so idle pooled connections are closed and
				// in-use ones are discarded when returned. Any exception, including a failed open,
				// is only logged.
				connection.Close();
				System.Data.SqlClient.SqlConnection.ClearPool(connection);
				connection.Dispose();
			}
			catch (Exception exception)
			{
				Log.Error("Error occured while killing the connections to database...: {0}", new object[]{exception});
			}
		}

		public string DatabaseFilePath
		{
			get
			{
				try
				{
					using (System.Data.SqlClient.SqlConnection objConnection = OpenSqlConnection())
					{
						String sqlCommand = "SELECT filename FROM dbo.sysfiles";
						System.Data.SqlClient.SqlCommand objSqlCommand = new System.Data.SqlClient.SqlCommand(sqlCommand, objConnection);
						// ExecuteScalar takes the filename from the first row sysfiles returns,
						// and only its folder is kept, e.g. C:\Data\Db.mdf gives C:\Data.
						object filePath = objSqlCommand.ExecuteScalar();
						String filePathValue = Convert.ToString(filePath);
						return Path.GetDirectoryName(filePathValue);
					}
				}
				catch (System.Data.SqlClient.SqlException sqlException)
				{
					Log.Error("Error in DatabaseFilePath.get: {0}", new object[]{sqlException});
					return string.Empty;
				}
			}
		}


		public bool DoesTableExist(string tableName)
		{
			try
			{
				using (System.Data.SqlClient.SqlConnection objConnection = OpenSqlConnection())
				{
					String sqlCommand = "SELECT COUNT(*) FROM Information_Schema.Tables WHERE Table_Name = @TableName";
					System.Data.SqlClient.SqlCommand objSqlCommand = new System.Data.SqlClient.SqlCommand(sqlCommand, objConnection);

					objSqlCommand.Parameters.AddWithValue("TableName", tableName);
					object untypedTableCount = objSqlCommand.ExecuteScalar();
					// Matches INFORMATION_SCHEMA.TABLES by name only, so a table of that name in
					// any schema, or a view, counts as existing.
					return untypedTableCount != null && Convert.ToInt32(untypedTableCount) > 0;
				}
			}
			catch (System.Data.SqlClient.SqlException sqlException)
			{
				Log.Error("Error in DoesTableExist: {0}", new object[]{sqlException});
				return false;
			}
		}


		/// <summary>
		/// This function creates the Terminal Login.
		/// There are two situations: 
		///   - Someone has to initial install Zalmebex and they select SA to make the connection 
		///     so any new sql accounts have to be configured with full privileges on the server
		///   - Sql Authentication is being used if the windows Authentication is not found.
		/// </summary>
		/// <param name="username"> is the terminal Username = SCAdmin</param>
		/// <param name="decryptedPassword">is the terminals password</param>
		/// <exception cref="InvalidOperationException"></exception>
		public void CreateTerminalAccount(string username, string decryptedPassword)
		{
			string connectionString;
			String server = _registry.LiveDataSource.Server;

			// The sa branch only proves that the supplied credentials can open master over SQL
			// authentication; it creates no login and assigns no role.
			if (string.CompareOrdinal(username, "sa") == 0)
			{
				connectionString = string.Format(
					CultureInfo.InvariantCulture,
					"Persist Security Info=False;Integrated Security=false;Database=master;Connect Timeout={0};Server={1};User ID={2};Password={3};Enlist=false",
					15, server, username, decryptedPassword);
				using (var connection = new System.Data.SqlClient.SqlConnection(connectionString))
				{
					try
					{
						connection.Open();
					}
					catch (System.Data.SqlClient.SqlException sqlException)
					{
						string message = string.Format(
							CultureInfo.InvariantCulture,
							"Ixdevia is using the '{0}' account, but an error occurred when attempting to confirm the login details:{1}{2}",
							"sa",
							Environment.NewLine,
							sqlException.Message);

						// Both SqlException and InvalidOperationException from Open are rewrapped
						// as InvalidOperationException carrying the server message, so callers
						// handle one exception type.
						throw new InvalidOperationException(message);
					}
					catch (InvalidOperationException invalidOperationException)
					{
						string message = string.Format(
							CultureInfo.InvariantCulture,
							"Ixdevia is using the '{0}' account, but an error occurred when attempting to confirm the login details:{1}{2}",
							"sa",
							Environment.NewLine,
							invalidOperationException.Message);

						throw new InvalidOperationException(message);
					}
				}
			}
			else
			{
				// Any other username is set up over Windows integrated authentication, so the
				// current process identity must be able to create logins and assign server roles.
				connectionString = string.Format(
					CultureInfo.InvariantCulture,
					"Persist Security Info=False;Integrated Security=SSPI;Database=master;Connect Timeout={0};Server={1};Enlist=false",
					15, server);

				using (var connection = new System.Data.SqlClient.SqlConnection(connectionString))
				{
					const string loginCheckQuery = @"SELECT COUNT(*) FROM master.dbo.syslogins WHERE loginname = @username";
					System.Data.SqlClient.SqlCommand loginCheckCommand = new System.Data.SqlClient.SqlCommand(loginCheckQuery, connection);
					loginCheckCommand.Parameters.Add(new System.Data.SqlClient.SqlParameter("@username", System.Data.SqlDbType.NVarChar, 128)).Value = username;

					// CREATE LOGIN cannot take parameters, so the name is bracket-quoted with ]
					// doubled and the password quoted with ' doubled, e.g. the name ab]c becomes
					// [ab]]c].
					string createLoginString = @"CREATE LOGIN [" + (username ?? string.Empty).Replace("]", "]]") + @"] WITH PASSWORD = '" + (decryptedPassword ?? string.Empty).Replace("'", "''") + @"', DEFAULT_DATABASE=master";
					System.Data.SqlClient.SqlCommand createLoginCommand = new System.Data.SqlClient.SqlCommand(createLoginString, connection);
					createLoginCommand.CommandType = System.Data.CommandType.Text;

					System.Data.SqlClient.SqlCommand addRoleCommand = new System.Data.SqlClient.SqlCommand("sp_addsrvrolemember", connection);
					addRoleCommand.CommandType = System.Data.CommandType.StoredProcedure;
					addRoleCommand.Parameters.Add(new System.Data.SqlClient.SqlParameter("@loginame", System.Data.SqlDbType.NVarChar, 128)).Value = username;
					addRoleCommand.Parameters.Add(new System.Data.SqlClient.SqlParameter("@rolename", System.Data.SqlDbType.NVarChar, 128)).Value = "sysadmin";


					try
					{
						connection.Open();
					}
					catch (System.Data.SqlClient.SqlException sqlException)
					{
						throw new InvalidOperationException("Unable to establish a connection to the SQL Server." + Environment.NewLine + sqlException.Message);
					}
					catch (InvalidOperationException invalidOperationException)
					{
						throw new InvalidOperationException("Unable to establish a connection to the SQL Server." + Environment.NewLine + invalidOperationException.Message);
					}
					// COUNT(*) returns an int, so the direct cast holds; 0 means no login with
					// that name exists yet.
					int exists = (int)loginCheckCommand.ExecuteScalar();

					// Create the login only if it does not exist yet
					if (exists == 0)
					{
						try
						{
							createLoginCommand.ExecuteNonQuery();
						}
						catch (System.Data.SqlClient.SqlException sqlException)
						{
							throw new InvalidOperationException(
								"Failed to add the terminal username to SQL Server instance." + Environment.NewLine +
								sqlException.Message);
						}
					}
					try
					{
						// The role assignment runs whether the login was just created or already
						// existed, so an existing login is also placed in sysadmin.
						addRoleCommand.ExecuteNonQuery();
					}
					catch (System.Data.SqlClient.SqlException sqlException)
					{
						throw new InvalidOperationException("Failed to add the login to the sysadmin role." + Environment.NewLine + sqlException.Message);
					}
				}
			}
		}

		#region IEmployeePinStorage Members

		/// <summary>
		/// Reads a parameter from the SystemSettings table. What's stored in Ixdevia's "SystemSettings" table.
		/// </summary>
		public T Read<T>(string settingKey)
		{
			// Throws SettingNotFoundException both when the key is missing or its value is NULL
			// and when the stored value cannot be converted to T.
			if (string.IsNullOrEmpty(settingKey))
				throw new ArgumentNullException("settingKey");

			object result;
			if (!TryReadFromSystemSettings(settingKey, out result))
				throw new SettingNotFoundException(settingKey);

			T resultAsT;
			if (!TryParseResultAs(result, out resultAsT))
				throw new SettingNotFoundException(settingKey);

			return resultAsT;
		}

		/// <summary>
		/// Same lookup as Read&lt;T&gt;, but a missing, NULL or unconvertible value returns
		/// defaultValue; an empty key still throws.
		/// </summary>
		public T Read<T>(string settingKey, T defaultValue)
		{
			if (string.IsNullOrEmpty(settingKey))
				throw new ArgumentNullException("settingKey");

			object result;
			if (!TryReadFromSystemSettings(settingKey, out result))
				return defaultValue;

			T resultAsT;
			if (!TryParseResultAs(result, out resultAsT))
				return defaultValue;

			return resultAsT;
		}

		public bool TryRead<T>(string settingKey, out T result)
		{
			if (string.IsNullOrEmpty(settingKey))
				throw new ArgumentNullException("settingKey");

			// After this reset, result is default(T) whenever the method returns false, whether
			// the lookup or the conversion failed.
			result = default(T);
			object singleValue;
			return TryReadFromSystemSettings(settingKey, out singleValue)
				&& TryParseResultAs(singleValue, out result);
		}

		public bool TryReadCommunicationProcessIsActive<T>(string columnKeyValue, out T result)
		{
			if (columnKeyValue == null)
				throw new ArgumentNullException("columnKeyValue");

			result = default(T);
			object singleValue;
			// ISNULL turns a NULL IsActive into 0, so the lookup fails only when no row has that
			// ProcessName; the value then goes through the same conversion as settings.
			return TryReadCommunicationProcessForAuditTrail(columnKeyValue, out singleValue)
				&& TryParseResultAs(singleValue, out result);
		}

		/// <summary>
		/// Writes a parameter in the systemSettings table. What's stored in Ixdevia's "SystemSettings" table.
		/// </summary>
		public void Write<T>(string settingKey, T value)
		{
			if (string.IsNullOrEmpty(settingKey))
				throw new ArgumentNullException("settingKey");

			// For null this is DBNull.Value, whose string form is empty, so a null value is stored
			// as an empty string.
			object valueRepresentation = GetSqlParameterRepresentation(value);

			using (System.Data.SqlClient.SqlConnection connection = OpenSqlConnection())
			using (System.Data.SqlClient.SqlCommand updateCommand = connection.CreateCommand())
			{
				// Values are presumed to be varchar255, so any surplus data is trimmed
				string parameter = valueRepresentation.ToString();
				// A 300-character value keeps its first 255 characters.
				if (parameter.Length > ValueFieldLength)
				{
					parameter = parameter.Substring(0, ValueFieldLength);
				}

				// Update-then-insert batch: when no row has the key, a row is inserted with the id
				// from GetIdForKey, which is computed on a separate connection before this batch
				// runs.
				updateCommand.CommandText =
					"update SystemSettings set [Value] = @settingValue where [Key] = @settingKey "
					+ "if @@ROWCOUNT = 0 begin "
					+ "insert SystemSettings([Id], [Key], [Value]) values (@id, @settingKey, @settingValue) "
					+ "end";

				// A null value has no converter and uses the empty representation.
				TypeConverter converter = value == null ? null : TypeDescriptor.GetConverter(value);
				// Enums skip the converter and use the trimmed representation. The converter's
				// output is trimmed to ValueFieldLength too.
				if (!typeof(T).IsEnum && converter != null && converter.IsValid(value) && converter.CanConvertTo(typeof(string)))
				{
					string converted = converter.ConvertToString(value);
					updateCommand.Parameters.Add(new System.Data.SqlClient.SqlParameter("@settingValue", converted.Length > ValueFieldLength ? converted.Substring(0, ValueFieldLength) : converted));
				}
				else
				{
					updateCommand.Parameters.Add(new System.Data.SqlClient.SqlParameter("@settingValue", parameter));
				}
				updateCommand.Parameters.Add(new System.Data.SqlClient.SqlParameter("@settingKey", settingKey));
				updateCommand.Parameters.Add(new System.Data.SqlClient.SqlParameter("@id", GetIdForKey()));
				updateCommand.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Looks up the Value cell for the key and returns the raw object, or false when there is
		/// no row or the value is NULL.
		/// </summary>
		private bool TryReadFromSystemSettings(string settingKey, out object result)
		{
			using (System.Data.SqlClient.SqlConnection connection = OpenSqlConnection())
			using (System.Data.SqlClient.SqlCommand command = connection.CreateCommand())
			{
				command.CommandText = "select [Value] from [SystemSettings] where [Key] = @settingKey";
				command.Parameters.Add(new System.Data.SqlClient.SqlParameter("settingKey", settingKey));
				return TryReadCommandResult(command, out result);
			}
		}

		/// <summary>
		/// Reads only the first column of the first row. No rows, no columns, or a null or DBNull
		/// cell all return false with result null. Extra rows are ignored, so duplicate keys
		/// resolve to whichever row the server sends first.
		/// </summary>
		private static bool TryReadCommandResult(System.Data.SqlClient.SqlCommand command, out object result)
		{
			result = null;
			using (System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader())
			{
				if (!reader.HasRows)
					return false;

				reader.Read();
				if (reader.FieldCount < 1)
					return false;

				object firstResult = reader[0];
				if (firstResult == null || firstResult == DBNull.Value)
					return false;

                result = firstResult;
                return true;
			}
		}

		/// <summary>
		/// Conversion order: bool from a string accepts an integer (nonzero is true) or true/false
		/// text; other strings use T's TypeConverter; everything else, including strings whose
		/// converter cannot read strings, goes through Convert.ChangeType. So "0" gives false,
		/// "True" gives true, and "yes" returns false with default.
		/// </summary>
		private static bool TryParseResultAs<T>(object singleValue, out T result)
		{
			TypeConverter converter = TypeDescriptor.GetConverter(typeof(T));
			string stringValue = singleValue as string;
			if (stringValue != null)
			{
				// Special case for parsing booleans that can either be represented by true/false or 0 or 1

				if (typeof(T) == typeof(bool))
				{
					int intValue;
					if (int.TryParse(stringValue, out intValue))
					{
						result = (T)Convert.ChangeType(intValue != 0, typeof(bool));
						return true;
					}

					bool interpretedBoolValue;
					if (bool.TryParse(stringValue, out interpretedBoolValue))
					{
						result = (T)Convert.ChangeType(interpretedBoolValue, typeof(T));
						return true;
					}

					result = default(T);
					return false;
				}

				// Attempt to use an existing converter that can understand the result
				if (converter != null && converter.CanConvertFrom(typeof(string)))
				{
					// A string the converter cannot parse counts as no value.
					try
					{
						result = (T)converter.ConvertFromString(stringValue);
						return true;
					}
					catch (Exception)
					{
						result = default(T);
						return false;
					}
				}
			}

			// Attempt to just change the value to T
			try
			{
				// Nullable<U> converts to U, and enums to their underlying type, before the cast;
				// the boxed result then unboxes to T, so a stored int 2 becomes the enum member
				// with value 2.
				if (typeof(T).IsGenericType && typeof(T).GetGenericTypeDefinition() == typeof(Nullable<>))
				{
					result = (T)Convert.ChangeType(singleValue, typeof(T).GetGenericArguments()[0]);
				}
				else if (typeof(T).IsEnum)
				{
					result = (T)Convert.ChangeType(singleValue, Enum.GetUnderlyingType(typeof(T)));
				}
				else
				{
					result = (T)Convert.ChangeType(singleValue, typeof(T));
				}

				return true;
			}
			catch (FormatException)
			{
				/* Didn't get value */
			}
			catch (InvalidCastException)
			{
				/* Didn't get value */
			}

			// Reached only after a FormatException or InvalidCastException. Other conversion
			// errors, such as an OverflowException from a stored 300 read as byte, propagate.
			result = default(T);
			return false;
		}

		/// <summary>
		/// Produces the string Write stores: DBNull for null, otherwise the output of T's
		/// TypeConverter, then Convert.ChangeType for IConvertible types, then ToString.
		/// </summary>
		private static object GetSqlParameterRepresentation<T>(T value)
		{
			if (value == null)
				return DBNull.Value;

			TypeConverter converter = TypeDescriptor.GetConverter(typeof(T));
			if (converter != null && converter.CanConvertTo(typeof(string)))
				return converter.ConvertTo(value, typeof(string));

			return typeof(IConvertible).IsAssignableFrom(typeof(T)) ? Convert.ChangeType(value, typeof(string)) : value.ToString();
		}

		#endregion

		private int GetIdForKey()
		{
			int max;
			using (System.Data.SqlClient.SqlConnection connection = OpenSqlConnection())
			using (System.Data.SqlClient.SqlCommand command = connection.CreateCommand())
			{
				// The next id is one above the current maximum but never below 1001: max 40 gives
				// 41, raised to 1001; max 1500 gives 1501. An empty table yields NULL, which
				// TryReadCommandResult rejects, so 1001 is used.
				command.CommandText = "select MAX(Id)+1 from SystemSettings";
				object result;
				if (TryReadCommandResult(command, out result) && TryParseResultAs(result, out max))
				{
					// Ids up to 1000 are not used for new settings
					if (max <= MeaningfulIdCeiling)
					{
						max = 1001;
					}
				}
				else
				{
					max = 1001;
				}
			}

			return max;
		}

		private bool TryReadCommunicationProcessForAuditTrail(
			string columnKeyValue,
			out object result)
		{
			using (System.Data.SqlClient.SqlConnection connection = OpenSqlConnection())
			using (System.Data.SqlClient.SqlCommand command = connection.CreateCommand())
			{
				command.CommandText = "select ISNULL(IsActive,0) IsActive from CommunicationProcess where ProcessName = @ProcessName";
				command.Parameters.Add(new System.Data.SqlClient.SqlParameter("ProcessName", columnKeyValue));
				return TryReadCommandResult(command, out result);
			}
		}
	}
}
