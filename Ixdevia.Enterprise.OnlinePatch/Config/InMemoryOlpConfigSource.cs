/*
 * Keeps the configuration XML in a byte array rather than a file. Load parses the current bytes
 * into a new XmlDocument each time. Save serialises a document and replaces the array, so the next
 * Load sees the saved content.
 */
using System;
using System.IO;
using System.Xml;

namespace Ixdevia.Enterprise.OnlinePatch.Config
{
    public class InMemoryOlpConfigSource : IOlpConfigSource
    {
        private byte[] _bytes;

        public InMemoryOlpConfigSource(byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException("bytes");
            }

            _bytes = bytes;
        }

        public XmlDocument Load(IOlpConfigInitialiser initialiser)
        {
            if (initialiser == null)
            {
                throw new ArgumentNullException("initialiser");
            }

            using (var stream = new MemoryStream(_bytes))
            {
                // A null XmlResolver keeps the parser from fetching external DTDs or entities
                // during loading.
                var xmlDoc = new XmlDocument { XmlResolver = null };
                // XmlDocument.Load throws on a stream with no root, so empty bytes are not loaded.
                if (_bytes.Length > 0)
                {
                    xmlDoc.Load(stream);
                }

                // A document with no root element is handed to the initialiser.
                if (xmlDoc.DocumentElement == null)
                {
                    // For new byte[0], the Load call above is skipped and the initialiser receives
                    // an empty document to fill.
                    initialiser.Initialise(xmlDoc);
                }

                return xmlDoc;
            }
        }

        public void Save(XmlDocument xmlDoc)
        {
            if (xmlDoc == null)
            {
                throw new ArgumentNullException("xmlDoc");
            }

            using (var memoryStream = new MemoryStream())
            {
                xmlDoc.Save(memoryStream);
                memoryStream.Position = 0;
                // The field is reassigned rather than overwritten in place, so the array passed to
                // the constructor keeps its original content.
                _bytes = memoryStream.ToArray();
            }
        }
    }
}
