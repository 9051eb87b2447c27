/*
 * Reads and writes typed settings through the database helper. TryRead sends keys with the
 * communication-process prefix to a per-process active-flag lookup and all other keys to system
 * settings, and it logs a warning when a read fails. Read and Write pass the key straight to the
 * helper, and Write logs the value at debug level.
 */
using System;
using System.Resources;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Log;

namespace Ixdevia.Enterprise.OnlinePatch
{
    public class GlobalSettingsProvider : IGlobalSettingsProvider
    {
        private const string CommunicationProcessPrefix = "CommunicationProcess.";

        private static readonly OnlinePatchTrace Log = new OnlinePatchTrace("OnlinePatch-GlobalSettingsProvider", "OLP-GSP");
        private readonly IDatabaseHelper _database;

        public GlobalSettingsProvider(IDatabaseHelper database)
        {
            // The null check here lets every method use _database without checking it again.
            if (database == null)
            {
                throw new ArgumentNullException("database");
            }

            _database = database;
        }

        /// <summary>
        /// Keys that start with "CommunicationProcess." read the active flag for the process named
        /// in the rest of the key. All other keys read system settings.
        /// </summary>
        public bool TryRead<T>(string settingKey, out T result)
        {
            string communicationProcessName;
            // A null key throws ArgumentNullException here, before any database call.
            var isCommProcess = IsCommunicationProcessTableSetting(settingKey, out communicationProcessName);

            var success = isCommProcess ? _database.TryReadCommunicationProcessIsActive(communicationProcessName, out result) : _database.TryRead(settingKey, out result);
            // This label is used only in the warning below.
            var source = isCommProcess ? ("CommProcess:" + communicationProcessName) : "SysSetting";

            if (!success)
            {
                Log.Warn("TryRead {0}: Could not load {1} from {2}", settingKey, typeof(T).Name, source);
            }

            return success;
        }

        /// <summary>
        /// Unlike TryRead, neither Read overload checks the communication-process prefix, so such a
        /// key is passed to the helper's system-setting read as it stands.
        /// </summary>
        public T Read<T>(string settingKey)
        {
            return _database.Read<T>(settingKey);
        }

        public T Read<T>(string settingKey, T defaultValue)
        {
            return _database.Read(settingKey, defaultValue);
        }

        public void Write<T>(string settingKey, T value)
        {
            _database.Write(settingKey, value);
            Log.Debug("Write {0}: {1} ({2})", settingKey, value, typeof(T).Name);
        }

        private static bool IsCommunicationProcessTableSetting(string settingKey, out string communicationProcessName)
        {
            // Set before any check, so a key without the prefix returns false with a null name.
            communicationProcessName = null;

            if (settingKey == null)
            {
                throw new ArgumentNullException("settingKey");
            }

            // StartsWith without a StringComparison uses the current culture.
            if (!settingKey.StartsWith(CommunicationProcessPrefix))
            {
                return false;
            }

            // Replace removes every copy of the prefix, not only the first. Example:
            // "CommunicationProcess.Foo" gives "Foo".
            communicationProcessName = settingKey.Replace(CommunicationProcessPrefix, String.Empty);
            return true;
        }
    }
}
