/*
 * Loads and stores the online patch XML configuration at a fixed path, using the injected
 * file-system abstraction for directory checks, existence tests and writes. Load makes sure the
 * data directory exists. If there is no file, it creates a document, initialises it and saves it.
 * Otherwise it reads the file, prunes empty nodes and then runs the initialiser. Load and Save
 * each try up to five times, pausing 200 ms after a failed attempt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Ixdevia.Enterprise.OnlinePatch.Log;

namespace Ixdevia.Enterprise.OnlinePatch.Config
{
    public class ProgramDataOlpConfigSource : IOlpConfigSource
    {
        private readonly Abstraction.IFileSystem _disk;

        public ProgramDataOlpConfigSource(Abstraction.IFileSystem disk)
        {
            if (disk == null)
                throw new ArgumentNullException("disk");

            _disk = disk;
        }

        public System.Xml.XmlDocument Load(IOlpConfigInitialiser initialiser)
        {
            if (initialiser == null)
                throw new ArgumentNullException("initialiser");

            if (!_disk.DirectoryExists(Constants.OlpDataPath))
            {
                _disk.DirectoryCreate(Constants.OlpDataPath);
            }

            var xmlDoc = new XmlDocument();

            // A missing file gets initialised and saved at once, so the next Load finds a file on
            // disk.
            if (!_disk.FileExists(Constants.ConfigurationFilePath))
            {
                initialiser.Initialise(xmlDoc);
                Save(xmlDoc);

                return xmlDoc;
            }

            const int numRetries = 5;
            // An XmlException breaks out at once because malformed content will not change on a
            // retry. Other exceptions are retried after the pause.
            for (var i = 0; i < numRetries; ++i)
            {
                try
                {
                    xmlDoc.Load(Constants.ConfigurationFilePath);
                    PruneEmptyNodes(xmlDoc); // clean up before we initialise

                    initialiser.Initialise(xmlDoc);
                    Log.Debug("CFG: Loaded from {0}", Constants.ConfigurationFilePath);
                    return xmlDoc;
                }
                catch (XmlException e)
                {
                    Log.Error("Error occured while reading the configuration file. Recreated the configuration file with default values: {0}", e);
                    break;
                }
                catch (Exception e)
                {
                    Log.Error("Error occured while reading the configuration file. Recreated the configuration file with default values: {0}", e);
                }

                //sleep some times
                Thread.Sleep(200);
            }

            // Once all attempts have failed, a fresh document is initialised and returned,
            // discarding anything the failed load left. This document is not saved here.
            xmlDoc = new XmlDocument();
            initialiser.Initialise(xmlDoc);
            return xmlDoc;
        }

        /// <summary>
        /// Works depth first and returns true when the node ends up with no children and a null or
        /// empty Value. For example, in &lt;a&gt;&lt;b/&gt;&lt;/a&gt; the b node is removed, and
        /// then a is removed by its own parent. Removals are collected first so that ChildNodes is
        /// not changed while it is being enumerated.
        /// </summary>
        static bool PruneEmptyNodes(XmlNode node)
        {
            List<XmlNode> toRemove = null;
            foreach (XmlNode child in node.ChildNodes)
            {
                if (PruneEmptyNodes(child))
                {
                    if (toRemove == null)
                    {
                        toRemove = new List<XmlNode>();
                    }

                    toRemove.Add(child);
                }
            }

            if (toRemove != null)
            {
                foreach (XmlNode child in toRemove)
                {
                    node.RemoveChild(child);
                }
            }

            return node.HasChildNodes == false && string.IsNullOrEmpty(node.Value);
        }

        public void Save(System.Xml.XmlDocument xmlDoc)
        {
            if (xmlDoc == null)
                throw new ArgumentNullException("xmlDoc");

            const int numRetries = 5;
            for (var i = 0; i < numRetries; i++)
            {
                try
                {
                    var configurationFilePath = Constants.ConfigurationFilePath;
                    // The document is serialised to memory so the file is written with a single
                    // byte write.
                    using (var stream = new MemoryStream())
                    {
                        xmlDoc.Save(stream);
                        stream.Position = 0;
                        _disk.FileWriteAllBytes(configurationFilePath, stream.ToArray());
                    }
   
                    // After five failed attempts the method returns without throwing, leaving only
                    // the logged errors.
                    break;
                }
                catch (Exception e)
                {
                    Log.Error("Error occured while saving the configuration file: {0}", e);
                }

                //sleep some times
                Thread.Sleep(200);
            }
        }

        private static readonly OnlinePatchTrace Log = new OnlinePatchTrace("OLP.Application.ConfigSource", "ConfigSource");
    }
}
