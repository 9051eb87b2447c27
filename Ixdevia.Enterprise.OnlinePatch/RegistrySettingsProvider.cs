using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Microsoft.Win32;
using Ixdevia.Enterprise.OnlinePatch.Log;

namespace Ixdevia.Enterprise.OnlinePatch
{
    /// <summary>
    /// A wrapper around common methods to read/write settings from the Registry.
    /// This class just takes in a subkey path (like SOFTWARE/Vendor/Product).
    /// All methods assume HKEY_LOCAL_MACHINE.
    /// </summary>
    public class RegistrySettingsProvider : IDisposable
    {
        private static readonly OnlinePatchTrace Log = new OnlinePatchTrace("Patch.Application.RegistrySettingsProvider", "RegistrySettingsProvider");
        private readonly bool _isWritable;
        private RegistryKey _registry = null;
        private readonly List<RegistryKey> _keysToDispose = new List<RegistryKey>();

        /// <summary>
        /// Mono's registry marks a key deleted for every open handle when one of them closes, so
        /// under Mono one provider at a time holds handles, from its start to its Dispose.
        /// </summary>
        private static readonly object MonoHandles = Type.GetType("Mono.Runtime") == null ? null : new object();
        private bool _holdsHandles;

        public RegistrySettingsProvider(string subKeyPath, bool writeable)
        {
            _isWritable = writeable;
            if (MonoHandles != null)
            {
                Monitor.Enter(MonoHandles, ref _holdsHandles);
            }
            try
            {
                OpenKey(subKeyPath, writeable);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Reads the specified setting from the registry or throws an exception if it's missing or fails to read.
        /// Handles casting appropriately.
        /// </summary>
        /// <typeparam name="T">The type of data to read (and cast to)</typeparam>
        /// <param name="settingKey">The key within the given key entry (like Name, Type, PatchDetailsId, etc</param>
        public T Read<T>(String settingKey)
        {
            T result;
            if (TryRead(settingKey, out result))
            {
                return result;
            }
            throw new SettingNotFoundException(string.Format(CultureInfo.CurrentCulture, "{0} Not Found in the Registry", settingKey));
        }

        /// <summary>
        /// Return the setting from the registry, or default if it was not found.
        /// </summary>
        /// <typeparam name="T">The type of setting to read</typeparam>
        /// <param name="settingKey">The setting to find</param>
        /// <param name="defaultValue">What to return if the value was not found</param>
        public T Read<T>(String settingKey, T defaultValue)
        {
            T result;
            if (!TryRead(settingKey, out result))
            {
                return defaultValue;
            }
            return result;
        }

        /// <summary>
        /// Returns true if the setting was found in the registry, or false if not
        /// </summary>
        /// <typeparam name="T">The type of setting to read</typeparam>
        /// <param name="settingKey">The settings to read</param>
        /// <param name="result">The value that was read in from the resistry (default(T) if not found)</param>
        public Boolean TryRead<T>(String settingKey, out T result)
        {
            if (settingKey == null)
            {
                throw new ArgumentNullException();
            }
            result = default(T);
            if (_registry == null)
            {
                return false;
            }
            try
            {
                var regEntry = _registry.GetValue(settingKey);
                if (regEntry == null)
                {
                    return false;
                }
                result = (T)Convert.ChangeType(regEntry, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Write a value to the registry.
        /// Note that the key must already exist, and you must have constructed this class with an appropriate
        /// *writable* key path. Note that new keys can be created with @see TryCreateKey.
        /// </summary>
        /// <typeparam name="T">The type of the setting to be written</typeparam>
        /// <param name="settingKey">The key being written</param>
        /// <param name="value">The value being written</param>
        public void Write<T>(String settingKey, T value)
        {
            if (settingKey == null)
            {
                throw new ArgumentNullException();
            }
            if (_registry == null)
            {
                Log.Error("REG: Tried to write registry setting {0}, but the key does not exist", settingKey);
                return;
            }
            try
            {
                _registry.SetValue(settingKey, value);
                Log.Info("REG: Wrote \"{0}\" to registry key {1}", value, settingKey);
            }
            catch (Exception ex)
            {
                Log.Error("REG: Exception writing \"{0}\" to registry key {1}, entry \"{2}\": {3}", value, _registry.Name, settingKey, ex);
            }
        }

        /// <summary>
        /// returns true of the key was found
        /// </summary>
        public bool IsKeyFound()
        {
            return _registry != null;
        }

        /// <summary>
        /// Opens the given subkey path.
        /// </summary>
        /// <param name="subKeyPath">The path of the key to open.</param>
        /// <returns>True unless an exception occurred</returns>
        public Boolean TryCreateKey(String subKeyPath)
        {
            try
            {
                if (!string.IsNullOrEmpty(subKeyPath))
                {
                    OpenKey(subKeyPath, _isWritable);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("REG: Exception while creating Registry key: {0}", ex);
                return false;
            }
        }

        /// <summary>
        /// Dispose all the registry keys
        /// </summary>
        public void Dispose()
        {
            CloseKeys();
            if (_holdsHandles)
            {
                _holdsHandles = false;
                Monitor.Exit(MonoHandles);
            }
        }

        private void CloseKeys()
        {
            foreach (var key in _keysToDispose)
            {
                key.Close();
            }
            _keysToDispose.Clear();
        }

        /// <summary>
        /// Safely open a registry key at HKEY_LOCAL_MACHINE
        /// </summary>
        /// <param name="subKeyPath">The path to open</param>
        /// <param name="writeable">Should this key be opened as writable?</param>
        private void OpenKey(string subKeyPath, bool writeable)
        {
            CloseKeys();
            _registry = Registry.LocalMachine;
            _keysToDispose.Add(_registry);
            var keys = (subKeyPath ?? "").Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string key in keys)
            {
                _registry = _registry.OpenSubKey(key, writeable);
                if (_registry == null)
                {
                    return;
                }
                _keysToDispose.Add(_registry);
            }
        }
    }
}
