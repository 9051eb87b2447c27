using System.Xml;

namespace Ixdevia.Enterprise.OnlinePatch.Config
{
    /// <summary>
    /// Where the configuration XML is kept; Load hands a missing or empty document to the
    /// initialiser.
    /// </summary>
    public interface IOlpConfigSource
    {
        XmlDocument Load(IOlpConfigInitialiser initialiser);
        void Save(XmlDocument xmlDoc);
    }

    public interface IOlpConfigInitialiser
    {
        void Initialise(XmlDocument xmlDoc);
    }
}
