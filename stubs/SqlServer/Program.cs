/*
 * STAND-IN for Microsoft SQL Server holding the point-of-sale database, which can't be had here.
 * It speaks TDS 7.4 on every interface as SqlClient needs it (pre-login without encryption, SQL logins
 * checked against its syslogins table, SQL batches and RPC calls, result sets, row counts and
 * errors) and runs the statements against an SQLite file. It turns only the T-SQL that 002's
 * DatabaseHelper sends into SQLite: bracketed names, IF / ELSE IF EXISTS ... BEGIN ... END blocks,
 * @@ROWCOUNT, ISNULL, "insert T(...)", dbo.sysfiles, Information_Schema.Tables,
 * master.dbo.syslogins, CREATE LOGIN ... WITH PASSWORD and sp_addsrvrolemember.
 *
 * Usage: SqlServerStandIn <port> <database file>
 * A new database file gets schema.sql (beside the program), with {MACHINE_NAME} replaced by this
 * machine's name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Main creates the SQLite file from schema.sql when the file does not exist yet, then gives
    /// each accepted TCP connection its own Session, on a background thread, with its own SQLite
    /// connection. A Session reads TDS messages and answers pre-login and login itself. It passes
    /// batch text and sp_executesql statements to Script, which steps through IF / ELSE and BEGIN /
    /// END and gives each plain statement, translated, to SQLite; Tokens builds the response bytes.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: SqlServerStandIn <port> <database file>");
                return 1;
            }

            var databaseFile = Path.GetFullPath(args[1]);
            var isNew = !File.Exists(databaseFile);
            var connectionString = new SqliteConnectionStringBuilder { DataSource = databaseFile }.ToString();
            if (isNew)
            {
                using (var connection = new SqliteConnection(connectionString))
                {
                    connection.Open();
                    var schema = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql"));
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = schema.Replace("{MACHINE_NAME}", Environment.MachineName);
                        command.ExecuteNonQuery();
                    }
                }
            }

            var listener = new TcpListener(IPAddress.Any, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on port {0}, database {1}", args[0], databaseFile);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => new Session(client, connectionString).Run()) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>
    /// One client connection: pre-login, login, then batches and RPC calls until it closes.
    /// </summary>
    internal class Session
    {
        private const byte SqlBatch = 0x01, Rpc = 0x03, TabularResult = 0x04, Attention = 0x06, TransactionManager = 0x0E, Login7 = 0x10, PreLogin = 0x12;
        private const int PacketSize = 4096;
        private const int SpExecuteSql = 10;

        private readonly TcpClient _client;
        private readonly string _connectionString;
        private NetworkStream _stream;
        private SqliteConnection _db;
        private string _login;

        public Session(TcpClient client, string connectionString)
        {
            _client = client;
            _connectionString = connectionString;
        }

        public void Run()
        {
            using (_client)
            using (_db = new SqliteConnection(_connectionString))
            {
                _db.Open();
                using (var pragma = _db.CreateCommand())
                {
                    pragma.CommandText = "PRAGMA busy_timeout = 5000";
                    pragma.ExecuteNonQuery();
                }
                _stream = _client.GetStream();
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(out type)) != null)
                    {
                        switch (type)
                        {
                            case PreLogin:
                                WriteMessage(PreLoginResponse());
                                break;
                            case Login7:
                                if (!HandleLogin(message))
                                    return;
                                break;
                            case SqlBatch:
                                Answer(() => ExecuteBatch(message));
                                break;
                            case Rpc:
                                Answer(() => ExecuteRpc(message));
                                break;
                            case TransactionManager:
                                // SqlClient sends BeginTransaction, Commit and Rollback as
                                // transaction manager requests, which SQL Server carries out; here
                                // each one gets error 8525, so code that uses SqlTransaction fails
                                // against this stub.
                                WriteMessage(Tokens.Error(8525, 16, "Distributed and bound transactions are not supported by this stand-in.").Concat(Tokens.Done(0x0002, 0)).ToArray());
                                break;
                            case Attention:
                                // SQL Server stops the running request on an attention and then
                                // acknowledges it; here each request has already run to its end
                                // before the next message is read, so only the acknowledgement is
                                // sent.
                                WriteMessage(Tokens.Done(0x0020, 0));
                                break;
                        }
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        /// <summary>
        /// When a statement fails, the tokens already gathered for earlier statements of the same
        /// batch are dropped and only the error goes back, although their changes stay in SQLite;
        /// SQL Server would also send the earlier results and counts.
        /// </summary>
        private void Answer(Func<byte[]> execute)
        {
            byte[] response;
            try
            {
                response = execute();
            }
            catch (Exception ex) when (!(ex is IOException))
            {
                var error = ex as SqlError;
                response = Tokens.Error(error != null ? error.Number : 50000, 16, ex.Message).Concat(Tokens.Done(0x0002, 0)).ToArray();
            }
            WriteMessage(response);
        }

        #region Packets

        private byte[] ReadMessage(out byte type)
        {
            type = 0;
            var payload = new MemoryStream();
            var header = new byte[8];
            while (true)
            {
                if (!ReadExactly(header, 8))
                    return null;
                type = header[0];
                var length = (header[2] << 8) | header[3];
                var body = new byte[length - 8];
                if (!ReadExactly(body, body.Length))
                    return null;
                payload.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                    return payload.ToArray();
            }
        }

        private bool ReadExactly(byte[] buffer, int count)
        {
            var read = 0;
            while (read < count)
            {
                var n = _stream.Read(buffer, read, count - read);
                if (n == 0)
                    return false;
                read += n;
            }
            return true;
        }

        private void WriteMessage(byte[] payload)
        {
            var offset = 0;
            byte packetId = 1;
            do
            {
                var chunk = Math.Min(PacketSize - 8, payload.Length - offset);
                var last = offset + chunk >= payload.Length;
                var packet = new byte[chunk + 8];
                packet[0] = TabularResult;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((chunk + 8) >> 8);
                packet[3] = (byte)(chunk + 8);
                packet[6] = packetId++;
                Buffer.BlockCopy(payload, offset, packet, 8, chunk);
                _stream.Write(packet, 0, packet.Length);
                offset += chunk;
            }
            while (offset < payload.Length);
        }

        #endregion

        #region Login

        /// <summary>
        /// VERSION, ENCRYPTION (not supported, so nothing is encrypted), INSTOPT, THREADID and MARS.
        /// </summary>
        private static byte[] PreLoginResponse()
        {
            // A client whose connection string requires encryption therefore cannot connect to
            // this stub, whereas SQL Server can offer TLS.
            var options = new[]
            {
                new { Token = (byte)0x00, Data = new byte[] { 16, 0, 0x07, 0xD0, 0, 0 } },
                new { Token = (byte)0x01, Data = new byte[] { 0x02 } },
                new { Token = (byte)0x02, Data = new byte[] { 0x00 } },
                new { Token = (byte)0x03, Data = new byte[0] },
                new { Token = (byte)0x04, Data = new byte[] { 0x00 } }
            };
            var result = new List<byte>();
            var offset = options.Length * 5 + 1;
            foreach (var option in options)
            {
                result.AddRange(new[] { option.Token, (byte)(offset >> 8), (byte)offset, (byte)(option.Data.Length >> 8), (byte)option.Data.Length });
                offset += option.Data.Length;
            }
            result.Add(0xFF);
            foreach (var option in options)
                result.AddRange(option.Data);
            return result.ToArray();
        }

        private bool HandleLogin(byte[] login)
        {
            Func<int, string> field = at =>
            {
                int offset = BitConverter.ToUInt16(login, at), length = BitConverter.ToUInt16(login, at + 2);
                return Encoding.Unicode.GetString(login, offset, length * 2);
            };
            var user = field(40);
            var database = field(68);
            var integrated = (login[25] & 0x80) != 0;

            // The password travels with each byte's nibbles swapped and XORed with 0xA5.
            int passwordOffset = BitConverter.ToUInt16(login, 44), passwordLength = BitConverter.ToUInt16(login, 46) * 2;
            var passwordBytes = new byte[passwordLength];
            for (var i = 0; i < passwordLength; i++)
            {
                var b = login[passwordOffset + i] ^ 0xA5;
                passwordBytes[i] = (byte)(((b & 0x0F) << 4) | (b >> 4));
            }
            var password = Encoding.Unicode.GetString(passwordBytes);

            // Integrated (Windows) logins are always refused here with 18452, where SQL Server
            // would authenticate them through Windows.
            if (integrated || !CheckLogin(user, password))
            {
                var message = integrated
                    ? "Login failed. The login is from an untrusted domain and cannot be used with Integrated authentication."
                    : string.Format("Login failed for user '{0}'.", user);
                Console.WriteLine(message);
                WriteMessage(Tokens.Error(integrated ? 18452 : 18456, 14, message).Concat(Tokens.Done(0x0002, 0)).ToArray());
                return false;
            }

            _login = user;
            var response = new List<byte>();
            // The database named at login is reported as current without any check, and every name
            // shares the one SQLite file; SQL Server refuses a database that does not exist.
            response.AddRange(Tokens.EnvChange(1, database.Length > 0 ? database : "master", "master"));
            response.AddRange(Tokens.EnvChangeBytes(7, Tokens.Collation));
            response.AddRange(Tokens.LoginAck());
            // The packet size is fixed at 4096 whatever the client asks for, whereas SQL Server
            // grants the size the client requests within its limits.
            response.AddRange(Tokens.EnvChange(4, PacketSize.ToString(), PacketSize.ToString()));
            response.AddRange(Tokens.Done(0, 0));
            WriteMessage(response.ToArray());
            return true;
        }

        private bool CheckLogin(string user, string password)
        {
            using (var command = _db.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(*) FROM syslogins WHERE loginname = @user AND password = @password";
                command.Parameters.AddWithValue("@user", user);
                command.Parameters.AddWithValue("@password", password);
                return (long)command.ExecuteScalar() > 0;
            }
        }

        #endregion

        #region Requests

        private static int SkipAllHeaders(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        private byte[] ExecuteBatch(byte[] message)
        {
            var start = SkipAllHeaders(message);
            var text = Encoding.Unicode.GetString(message, start, message.Length - start);
            var output = new List<byte>();
            new Script(_db, new Dictionary<string, object>(), output, false).Run(text);
            output.AddRange(Tokens.Done(0, 0));
            return output.ToArray();
        }

        private byte[] ExecuteRpc(byte[] message)
        {
            var reader = new RpcReader(message, SkipAllHeaders(message));
            var nameLength = reader.UInt16();
            string procedure = null;
            int procedureId = 0;
            if (nameLength == 0xFFFF)
                procedureId = reader.UInt16();
            else
                procedure = reader.Text(nameLength * 2);
            reader.UInt16();

            var parameters = new List<KeyValuePair<string, object>>();
            while (!reader.AtEnd)
                parameters.Add(reader.Parameter());

            var output = new List<byte>();
            if (procedureId == SpExecuteSql || string.Equals(procedure, "sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                // The second sp_executesql argument, the parameter declarations, is skipped
                // unread, so the declared types and OUTPUT parameters have no effect; SQL Server
                // checks the values against it and returns the output values.
                var values = parameters.Skip(2).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
                new Script(_db, values, output, true).Run((string)parameters[0].Value);
            }
            else if (string.Equals(procedure, "sp_addsrvrolemember", StringComparison.OrdinalIgnoreCase))
            {
                var values = parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
                object login, role;
                values.TryGetValue("@loginame", out login);
                values.TryGetValue("@rolename", out role);
                // Only sysadmin is taken as a role here; SQL Server also accepts its other fixed
                // server roles, such as dbcreator or securityadmin.
                if (!string.Equals(role as string, "sysadmin", StringComparison.OrdinalIgnoreCase))
                    throw new SqlError(15402, string.Format("'{0}' is not a fixed server role.", role));
                var changed = Script.NonQuery(_db, "UPDATE syslogins SET sysadmin = 1 WHERE loginname = @login", new Dictionary<string, object> { { "@login", login } });
                if (changed == 0)
                    throw new SqlError(15007, string.Format("'{0}' is not a valid login or you do not have permission.", login));
            }
            else
            {
                // Any other procedure, system procedures included, gives error 2812 here, where
                // SQL Server would run it.
                throw new SqlError(2812, string.Format("Could not find stored procedure '{0}'.", procedure ?? procedureId.ToString()));
            }

            output.AddRange(Tokens.ReturnStatus(0));
            output.AddRange(Tokens.DoneProc(0, 0));
            return output.ToArray();
        }

        #endregion
    }

    /// <summary>
    /// An error that SQL Server would raise with its own number.
    /// </summary>
    internal class SqlError : Exception
    {
        public SqlError(int number, string message) : base(message)
        {
            Number = number;
        }

        public int Number { get; private set; }
    }

    /// <summary>
    /// Reads the parameters of an RPC request: name, status and TYPE_INFO, then the value.
    /// </summary>
    internal class RpcReader
    {
        private readonly byte[] _data;
        private int _pos;

        public RpcReader(byte[] data, int pos)
        {
            _data = data;
            _pos = pos;
        }

        public bool AtEnd
        {
            get { return _pos >= _data.Length || _data[_pos] == 0x80 || _data[_pos] == 0xFF; }
        }

        public byte Byte() { return _data[_pos++]; }
        public int UInt16() { var v = BitConverter.ToUInt16(_data, _pos); _pos += 2; return v; }
        public int Int32() { var v = BitConverter.ToInt32(_data, _pos); _pos += 4; return v; }
        public byte[] Bytes(int count) { var v = new byte[count]; Buffer.BlockCopy(_data, _pos, v, 0, count); _pos += count; return v; }
        public string Text(int byteCount) { return Encoding.Unicode.GetString(Bytes(byteCount)); }

        public KeyValuePair<string, object> Parameter()
        {
            var name = Text(Byte() * 2);
            Byte();
            var type = Byte();
            switch (type)
            {
                case 0x26: // INTN
                case 0x68: // BITN
                case 0x6D: // FLTN
                case 0x6F: // DATETIMN
                case 0x24: // GUID
                {
                    Byte();
                    var length = Byte();
                    if (length == 0)
                        return new KeyValuePair<string, object>(name, null);
                    var raw = Bytes(length);
                    return new KeyValuePair<string, object>(name, Scalar(type, raw));
                }
                case 0xE7: // NVARCHAR
                case 0xEF: // NCHAR
                case 0xA7: // VARCHAR
                case 0xAF: // CHAR
                case 0xA5: // VARBINARY
                case 0xAD: // BINARY
                {
                    var maxLength = UInt16();
                    var isText = type != 0xA5 && type != 0xAD;
                    if (isText)
                        Bytes(5);
                    var raw = maxLength == 0xFFFF ? PartiallyLengthPrefixed() : ShortValue();
                    return new KeyValuePair<string, object>(name, raw == null ? null : Decode(type, raw));
                }
                case 0x63: // NTEXT
                case 0x23: // TEXT
                case 0x22: // IMAGE
                {
                    Int32();
                    if (type != 0x22)
                        Bytes(5);
                    var length = Int32();
                    var raw = length < 0 ? null : Bytes(length);
                    return new KeyValuePair<string, object>(name, raw == null ? null : Decode(type == 0x63 ? (byte)0xE7 : type == 0x23 ? (byte)0xA7 : (byte)0xA5, raw));
                }
                case 0x6A: // DECIMALN
                case 0x6C: // NUMERICN
                {
                    Byte();
                    Byte();
                    var scale = Byte();
                    var length = Byte();
                    if (length == 0)
                        return new KeyValuePair<string, object>(name, null);
                    var positive = Byte() == 1;
                    var magnitude = Bytes(length - 1);
                    var value = new decimal(BitConverter.ToInt32(magnitude, 0), magnitude.Length > 4 ? BitConverter.ToInt32(magnitude, 4) : 0,
                        magnitude.Length > 8 ? BitConverter.ToInt32(magnitude, 8) : 0, !positive, scale);
                    // DECIMAL and NUMERIC values reach SQLite as double, so digits beyond double
                    // precision are lost, unlike in SQL Server, which keeps the exact value.
                    return new KeyValuePair<string, object>(name, (double)value);
                }
                default:
                    // Types such as money, date, time, datetime2 and datetimeoffset are refused
                    // here with 8016, though SQL Server takes them.
                    throw new SqlError(8016, string.Format("The incoming parameter {0} has a data type (0x{1:X2}) this server does not take.", name, type));
            }
        }

        private byte[] ShortValue()
        {
            var length = UInt16();
            return length == 0xFFFF ? null : Bytes(length);
        }

        private byte[] PartiallyLengthPrefixed()
        {
            var total = BitConverter.ToUInt64(_data, _pos);
            _pos += 8;
            if (total == ulong.MaxValue)
                return null;
            var value = new MemoryStream();
            int chunk;
            while ((chunk = Int32()) != 0)
                value.Write(Bytes(chunk), 0, chunk);
            return value.ToArray();
        }

        private static object Scalar(byte type, byte[] raw)
        {
            switch (type)
            {
                case 0x26:
                    return raw.Length == 1 ? raw[0] : raw.Length == 2 ? BitConverter.ToInt16(raw, 0) : raw.Length == 4 ? BitConverter.ToInt32(raw, 0) : BitConverter.ToInt64(raw, 0);
                case 0x68:
                    return raw[0] != 0 ? 1 : 0;
                case 0x6D:
                    return raw.Length == 4 ? BitConverter.ToSingle(raw, 0) : BitConverter.ToDouble(raw, 0);
                case 0x24:
                    return new Guid(raw).ToString();
                default:
                    var days = BitConverter.ToInt32(raw, 0);
                    var ticks = BitConverter.ToUInt32(raw, 4);
                    // A datetime parameter becomes text in this form, so SQLite compares and
                    // stores it as a string rather than as a date.
                    return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(ticks * 10 / 3.0).ToString("yyyy-MM-dd HH:mm:ss.fff");
            }
        }

        private static object Decode(byte type, byte[] raw)
        {
            if (type == 0xA5 || type == 0xAD)
                return raw;
            return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(raw) : Encoding.Latin1.GetString(raw);
        }
    }

    /// <summary>
    /// Runs a T-SQL script: IF / ELSE and BEGIN / END are interpreted here, each plain statement is
    /// translated and run by SQLite, and each SELECT's rows go to the output as a result set.
    /// </summary>
    internal class Script
    {
        private static readonly HashSet<string> StatementStarts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "UPDATE", "INSERT", "DELETE", "IF", "ELSE", "BEGIN", "END", "CREATE"
        };
        private static readonly Regex Lexer = new Regex(
            @"(?<skip>--[^\n]*|/\*.*?\*/|\s+)|(?<token>'(?:[^']|'')*'|\[(?:[^\]]|\]\])*\]|@@?\w+|\w+|<>|<=|>=|!=|.)",
            RegexOptions.Singleline);
        private static readonly Regex CreateLogin = new Regex(
            @"^CREATE\s+LOGIN\s+(\[(?:[^\]]|\]\])*\]|\w+)\s+WITH\s+PASSWORD\s*=\s*'((?:[^']|'')*)'", RegexOptions.IgnoreCase);

        private readonly SqliteConnection _db;
        private readonly Dictionary<string, object> _parameters;
        private readonly List<byte> _output;
        private readonly bool _inProcedure;
        private List<string> _tokens;
        private int _pos;
        private long _rowCount;

        public Script(SqliteConnection db, Dictionary<string, object> parameters, List<byte> output, bool inProcedure)
        {
            _db = db;
            _parameters = parameters;
            _output = output;
            _inProcedure = inProcedure;
        }

        public void Run(string text)
        {
            _tokens = Lexer.Matches(text).Cast<Match>().Where(m => m.Groups["token"].Success).Select(m => m.Value).ToList();
            _pos = 0;
            while (_pos < _tokens.Count)
                Statement(true);
        }

        private bool Is(string word)
        {
            return _pos < _tokens.Count && string.Equals(_tokens[_pos], word, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs (or, with execute false, only steps over) one statement: an IF with its branches, a
        /// BEGIN ... END block or a plain statement.
        /// </summary>
        private void Statement(bool execute)
        {
            if (Is(";"))
            {
                _pos++;
                return;
            }
            if (Is("BEGIN"))
            {
                _pos++;
                while (_pos < _tokens.Count && !Is("END"))
                    Statement(execute);
                _pos++;
                return;
            }
            if (Is("IF"))
            {
                _pos++;
                var condition = Collect(true);
                var holds = execute && Convert.ToInt64(Scalar("SELECT CASE WHEN " + Translate(condition) + " THEN 1 ELSE 0 END")) == 1;
                Statement(execute && holds);
                if (Is("ELSE"))
                {
                    _pos++;
                    Statement(execute && !holds);
                }
                return;
            }

            var tokens = Collect(false);
            if (execute)
                Execute(tokens);
        }

        /// <summary>
        /// The tokens up to the next statement keyword outside parentheses (the first token always
        /// belongs to the statement, unless this is an IF's condition).
        /// </summary>
        private List<string> Collect(bool condition)
        {
            var tokens = new List<string>();
            var depth = 0;
            while (_pos < _tokens.Count)
            {
                var token = _tokens[_pos];
                if (depth == 0 && (tokens.Count > 0 || condition) && (StatementStarts.Contains(token) || token == ";"))
                    break;
                if (token == "(")
                    depth++;
                if (token == ")")
                    depth--;
                tokens.Add(token);
                _pos++;
            }
            return tokens;
        }

        /// <summary>
        /// T-SQL names and functions that SQLite spells otherwise.
        /// </summary>
        private string Translate(List<string> tokens)
        {
            var result = new List<string>();
            for (var i = 0; i < tokens.Count; i++)
            {
                var token = tokens[i];
                var next = i + 1 < tokens.Count ? tokens[i + 1] : "";
                if ((token.Equals("master", StringComparison.OrdinalIgnoreCase) || token.Equals("dbo", StringComparison.OrdinalIgnoreCase)) && next == ".")
                {
                    i++;
                    continue;
                }
                if (token.Equals("Information_Schema", StringComparison.OrdinalIgnoreCase) && next == "." && i + 2 < tokens.Count
                    && tokens[i + 2].Equals("Tables", StringComparison.OrdinalIgnoreCase))
                {
                    result.Add("information_schema_tables");
                    i += 2;
                    continue;
                }
                if (token.Equals("@@ROWCOUNT", StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(_rowCount.ToString());
                    continue;
                }
                if (token.Equals("ISNULL", StringComparison.OrdinalIgnoreCase))
                {
                    result.Add("IFNULL");
                    continue;
                }
                result.Add(token);
                if (i == 0 && token.Equals("INSERT", StringComparison.OrdinalIgnoreCase) && !next.Equals("INTO", StringComparison.OrdinalIgnoreCase))
                    result.Add("INTO");
            }
            return string.Join(" ", result);
        }

        private void Execute(List<string> tokens)
        {
            var text = string.Join(" ", tokens);
            var login = CreateLogin.Match(text);
            if (login.Success)
            {
                var name = login.Groups[1].Value.Trim('[', ']').Replace("]]", "]");
                if (Convert.ToInt64(Scalar("SELECT COUNT(*) FROM syslogins WHERE loginname = @name", new Dictionary<string, object> { { "@name", name } })) > 0)
                    throw new SqlError(15025, string.Format("The server principal '{0}' already exists.", name));
                // Anything after the PASSWORD clause, such as DEFAULT_DATABASE or CHECK_POLICY, is
                // matched past and has no effect here, unlike in SQL Server.
                _rowCount = NonQuery(_db, "INSERT INTO syslogins (loginname, password, sysadmin) VALUES (@name, @password, 0)",
                    new Dictionary<string, object> { { "@name", name }, { "@password", login.Groups[2].Value.Replace("''", "'") } });
                return;
            }

            var sql = Translate(tokens);
            if (!tokens[0].Equals("SELECT", StringComparison.OrdinalIgnoreCase))
            {
                _rowCount = NonQuery(_db, sql, _parameters);
                _output.AddRange(Tokens.Done(0x0010 | 0x0001, _rowCount, _inProcedure));
                return;
            }

            using (var command = Command(_db, sql, _parameters))
            using (var reader = command.ExecuteReader())
            {
                var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                // SQLite has no bit type: a column declared BIT, or an expression named after one
                // (as in "ISNULL(IsActive, 0) IsActive"), goes out as bit, as SQL Server sends it.
                var bitColumns = BitColumns(_db);
                var bits = names.Select((n, i) => string.Equals(reader.GetDataTypeName(i), "BIT", StringComparison.OrdinalIgnoreCase) || bitColumns.Contains(n)).ToArray();
                var rows = new List<object[]>();
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
                _rowCount = rows.Count;
                _output.AddRange(Tokens.ResultSet(names, rows, bits));
                _output.AddRange(Tokens.Done(0x0010 | 0x0001, rows.Count, _inProcedure));
            }
        }

        private static HashSet<string> BitColumns(SqliteConnection db)
        {
            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var command = db.CreateCommand())
            {
                command.CommandText = "SELECT p.name FROM sqlite_master m, pragma_table_info(m.name) p WHERE m.type = 'table' AND upper(p.type) = 'BIT'";
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        columns.Add(reader.GetString(0));
            }
            return columns;
        }

        private object Scalar(string sql, Dictionary<string, object> parameters = null)
        {
            using (var command = Command(_db, sql, parameters ?? _parameters))
                return command.ExecuteScalar();
        }

        public static int NonQuery(SqliteConnection db, string sql, Dictionary<string, object> parameters)
        {
            using (var command = Command(db, sql, parameters))
                return command.ExecuteNonQuery();
        }

        /// <summary>
        /// Binds the parameters the statement names; one it names that the caller did not declare is
        /// an error, as in SQL Server.
        /// </summary>
        private static SqliteCommand Command(SqliteConnection db, string sql, Dictionary<string, object> parameters)
        {
            var command = db.CreateCommand();
            command.CommandText = sql;
            foreach (Match match in Regex.Matches(sql, @"(?<!@)@\w+"))
            {
                if (command.Parameters.Contains(match.Value))
                    continue;
                object value;
                if (!parameters.TryGetValue(match.Value, out value) && !parameters.TryGetValue(match.Value.Substring(1), out value))
                    throw new SqlError(137, string.Format("Must declare the scalar variable \"{0}\".", match.Value));
                command.Parameters.AddWithValue(match.Value, value ?? DBNull.Value);
            }
            return command;
        }
    }

    /// <summary>
    /// The TDS tokens of a server's response.
    /// </summary>
    internal static class Tokens
    {
        /// <summary>
        /// Latin1_General_CI_AS: the server's default collation, also that of its nvarchar columns.
        /// </summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private static byte[] Build(Action<BinaryWriter> write)
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream, Encoding.Unicode))
                write(writer);
            return stream.ToArray();
        }

        private static void BVarChar(BinaryWriter w, string value)
        {
            w.Write((byte)value.Length);
            w.Write(Encoding.Unicode.GetBytes(value));
        }

        /// <summary>
        /// A token whose body follows a two-byte length.
        /// </summary>
        private static byte[] WithLength(byte token, Action<BinaryWriter> write)
        {
            var body = Build(write);
            return Build(w =>
            {
                w.Write(token);
                w.Write((ushort)body.Length);
                w.Write(body);
            });
        }

        public static byte[] Error(int number, byte severity, string message)
        {
            return WithLength(0xAA, w =>
            {
                w.Write(number);
                w.Write((byte)1);
                w.Write(severity);
                w.Write((ushort)message.Length);
                w.Write(Encoding.Unicode.GetBytes(message));
                BVarChar(w, "STANDIN");
                BVarChar(w, "");
                w.Write(1);
            });
        }

        public static byte[] EnvChange(byte type, string newValue, string oldValue)
        {
            return WithLength(0xE3, w =>
            {
                w.Write(type);
                BVarChar(w, newValue);
                BVarChar(w, oldValue);
            });
        }

        public static byte[] EnvChangeBytes(byte type, byte[] newValue)
        {
            return WithLength(0xE3, w =>
            {
                w.Write(type);
                w.Write((byte)newValue.Length);
                w.Write(newValue);
                w.Write((byte)0);
            });
        }

        public static byte[] LoginAck()
        {
            return WithLength(0xAD, w =>
            {
                w.Write((byte)1);
                w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                BVarChar(w, "Microsoft SQL Server");
                w.Write(new byte[] { 16, 0, 0x07, 0xD0 });
            });
        }

        public static byte[] Done(ushort status, long rowCount, bool inProcedure = false)
        {
            return Build(w =>
            {
                w.Write(inProcedure ? (byte)0xFF : (byte)0xFD);
                w.Write(status);
                w.Write((ushort)0xC1);
                w.Write(rowCount);
            });
        }

        public static byte[] DoneProc(ushort status, long rowCount)
        {
            return Build(w =>
            {
                w.Write((byte)0xFE);
                w.Write(status);
                w.Write((ushort)0xE0);
                w.Write(rowCount);
            });
        }

        public static byte[] ReturnStatus(int value)
        {
            return Build(w =>
            {
                w.Write((byte)0x79);
                w.Write(value);
            });
        }

        /// <summary>
        /// Each column's type follows its values: bit columns as bit, whole numbers as int (bigint
        /// when one does not fit), reals as float, blobs as varbinary, anything else as nvarchar.
        /// </summary>
        public static byte[] ResultSet(string[] names, List<object[]> rows, bool[] bits)
        {
            var kinds = new char[names.Length];
            for (var c = 0; c < names.Length; c++)
            {
                var values = rows.Select(r => r[c]).Where(v => v != null && v != DBNull.Value).ToList();
                // Column types come from the returned values rather than from the declared column
                // types, so a column with no non-null value goes out as nvarchar, and so do dates
                // stored as text; SQL Server sends each column's declared type.
                kinds[c] = bits[c] && values.All(v => v is long) ? 'x'
                    : values.Count == 0 ? 's'
                    : values.All(v => v is long) ? (values.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? 'i' : 'l')
                    : values.All(v => v is double || v is long) ? 'f'
                    : values.All(v => v is byte[]) ? 'b' : 's';
            }

            return Build(w =>
            {
                w.Write((byte)0x81);
                w.Write((ushort)names.Length);
                for (var c = 0; c < names.Length; c++)
                {
                    w.Write(0);
                    w.Write((ushort)0x0001);
                    switch (kinds[c])
                    {
                        case 'x': w.Write((byte)0x68); w.Write((byte)1); break;
                        case 'i': w.Write((byte)0x26); w.Write((byte)4); break;
                        case 'l': w.Write((byte)0x26); w.Write((byte)8); break;
                        case 'f': w.Write((byte)0x6D); w.Write((byte)8); break;
                        case 'b': w.Write((byte)0xA5); w.Write((ushort)8000); break;
                        default: w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Collation); break;
                    }
                    // A column alias that is not a plain identifier, such as one holding a space,
                    // goes out with no name here, though SQL Server sends it as written.
                    BVarChar(w, Regex.IsMatch(names[c], @"^[A-Za-z_]\w*$") ? names[c] : "");
                }

                foreach (var row in rows)
                {
                    w.Write((byte)0xD1);
                    for (var c = 0; c < names.Length; c++)
                    {
                        var value = row[c] == DBNull.Value ? null : row[c];
                        switch (kinds[c])
                        {
                            case 'x':
                                if (value == null) { w.Write((byte)0); break; }
                                w.Write((byte)1); w.Write((byte)((long)value != 0 ? 1 : 0)); break;
                            case 'i':
                                if (value == null) { w.Write((byte)0); break; }
                                w.Write((byte)4); w.Write((int)(long)value); break;
                            case 'l':
                                if (value == null) { w.Write((byte)0); break; }
                                w.Write((byte)8); w.Write((long)value); break;
                            case 'f':
                                if (value == null) { w.Write((byte)0); break; }
                                w.Write((byte)8); w.Write(Convert.ToDouble(value)); break;
                            case 'b':
                                if (value == null) { w.Write((ushort)0xFFFF); break; }
                                var blob = (byte[])value;
                                w.Write((ushort)blob.Length); w.Write(blob); break;
                            default:
                                if (value == null) { w.Write((ushort)0xFFFF); break; }
                                var text = Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                                w.Write((ushort)text.Length); w.Write(text); break;
                        }
                    }
                }
            });
        }
    }
}
