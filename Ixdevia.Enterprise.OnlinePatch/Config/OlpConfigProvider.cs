/*
 * Reads and writes typed settings in an XML configuration document, where each setting key is an
 * XPath expression. The document comes from IOlpConfigSource: it is loaded in the constructor and
 * reloaded on first use if it is null. Every use of the cached document happens under _syncRoot.
 * Each Write saves the whole document back through the source, and ReadConfigurationFile replaces
 * the cache with a fresh load.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Xml;

namespace Ixdevia.Enterprise.OnlinePatch.Config
{
    public class OlpConfigProvider
    {
        private readonly object _syncRoot = new object();
        private readonly IOlpConfigSource _source;
        private readonly IOlpConfigInitialiser _initialiser;
        /// <summary>
        /// Null means the source could not produce a document; every access path retries the load
        /// before giving up.
        /// </summary>
        private XmlDocument _xmlDoc;

        private static readonly Log.OnlinePatchTrace Log = new Log.OnlinePatchTrace("OLP.Application.OlpConfigProvider", "ConfigSettings");

        public OlpConfigProvider(IOlpConfigSource source, IOlpConfigInitialiser initialiser)
        {
            if (source == null)
                throw new ArgumentNullException("source");
            if (initialiser == null)
                throw new ArgumentNullException("initialiser");

            _source = source;
            _initialiser = initialiser;
            _xmlDoc = _source.Load(_initialiser);
        }


        /// <summary>
        /// Throws SettingNotFoundException when the key or document is missing; conversion errors
        /// from TryRead pass through unchanged.
        /// </summary>
        public T Read<T>(string settingKey)
        {
            T setting;
            if (TryRead(settingKey, out setting))
            {
                return setting;
            }
            throw new SettingNotFoundException(string.Format(CultureInfo.CurrentCulture, "{0} not found in the configuration file", settingKey));
        }

        /// <summary>
        /// The default covers only a missing key or document; text that cannot be converted to T
        /// still throws.
        /// </summary>
        public T Read<T>(string settingKey, T defaultValue)
        {
            T setting;
            if (!TryRead(settingKey, out setting))
            {
                return defaultValue;
            }
            return setting;
        }

        /// <summary>
        /// Finds the first node matching the XPath and converts its InnerText with T's
        /// TypeConverter, e.g. a node holding "8585" read as int gives 8585. It returns false only
        /// when there is no document or no matching node, and a null key throws.
        /// </summary>
        public bool TryRead<T>(string settingKey, out T result)
        {
            if (settingKey == null)
            {
                throw new ArgumentNullException();
            }

            result = default(T);
            TypeConverter tc = TypeDescriptor.GetConverter(typeof(T));

            lock (_syncRoot)
            {
                if (_xmlDoc == null)
                {
                    _xmlDoc = _source.Load(_initialiser);
                }

                if (_xmlDoc == null)
                {
                    return false;
                }

                var selectSingleNode = _xmlDoc.SelectSingleNode(settingKey);
                if (selectSingleNode == null)
                {
                    return false;
                }

                result = (T)tc.ConvertFromString(selectSingleNode.InnerText);
            }
            return true;
        }

        public void Write<T>(string settingKey, T value)
        {
            // The text written comes from the string type's converter, whatever T is.
            TypeConverter tc = TypeDescriptor.GetConverter(typeof(string));

            lock (_syncRoot)
            {
                if (_xmlDoc == null)
                {
                    _xmlDoc = _source.Load(_initialiser);
                }

                if (_xmlDoc == null)
                {
                    Log.Error("Could not load or initialise config file! Discarding write of \"{0}\"", settingKey);
                    return;
                }

                // find or create the node
                var node = _xmlDoc.SelectSingleNode(settingKey) ?? CreateElementAtRoot(settingKey);
                if (node != null)
                {
                    string newValue = tc.ConvertToString(value);
                    string oldValue = node.InnerText;

                    // The text is assigned even when it is unchanged; only the debug log depends
                    // on a difference.
                    node.InnerText = newValue;

                    if (newValue != oldValue)
                    {
                        Log.Debug("CFG: Set {0} to \"{1}\" (was \"{2}\")", settingKey, newValue ?? "(null)", oldValue ?? "(null)");
                    }
                }
                else
                {
                    Log.Error("CFG: Tried to write new value for XML element {0} but it did not exist and could not be created", settingKey);
                }

                // save our changes
                _source.Save(_xmlDoc);
            }
        }

        /// <summary>
        /// Discards the cached document and reloads it; the returned object is the live cache, so
        /// edits to it affect later reads and saves.
        /// </summary>
        public XmlDocument ReadConfigurationFile()
        {
            lock (_syncRoot)
            {
                _xmlDoc = _source.Load(_initialiser);
                return _xmlDoc;
            }
        }

        /// <summary>
        /// Runs inside Write's lock, which is allowed because C# locks can be taken again by the
        /// same thread.
        /// </summary>
        private XmlNode CreateElementAtRoot(string xPath)
        {
            lock (_syncRoot)
            {
                if (_xmlDoc == null)
                {
                    _xmlDoc = _source.Load(_initialiser);
                }

                if (_xmlDoc == null)
                {
                    throw new InvalidOperationException("Could not load or initialise XML config");
                }

                var documentElement = _xmlDoc.DocumentElement;
                if (documentElement == null)
                {
                    throw new InvalidOperationException("XML Document did not contain a root");
                }

                // The first segment is skipped as the root element's name, e.g.
                // "Settings/Olp/Port" finds or creates Olp under the root, then Port under Olp.
                var path = xPath.Split('/');
                XmlNode prevNode = documentElement;

                for (int i = 1; i < path.Length; i++)
                {
                    var item = path[i];
                    XmlNode node = prevNode.SelectSingleNode(item);
                    if (node == null)
                    {
                        node = _xmlDoc.CreateNode(XmlNodeType.Element, item, string.Empty);
                        // A null reference node makes InsertAfter place the new element first
                        // among its parent's children.
                        prevNode.InsertAfter(node, null);
                    }

                    prevNode = node;
                }

                return prevNode;
            }
        }
    }
}
