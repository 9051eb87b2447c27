/*
 * Checks OlpConfig's round trip through an in-memory source. A new configuration over a bare
 * Configuration element reads ServiceMode as Unknown. Values set on one OlpConfig are seen by a
 * second one built over the same source without any save call, and a source with no bytes at all
 * still gives the AutoDownload default of true.
 */
using System;
using System.Text;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Application;
using Ixdevia.Enterprise.OnlinePatch.Config;
using Xunit;

namespace UpgradeSystem.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void NewConfigurationGetsDefaultsAndKeepsWhatIsSaved()
        {
            var source = new InMemoryOlpConfigSource(Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><Configuration />"));
            var config = new OlpConfig(new OlpConfigProvider(source, new OlpConfigInitialiser(new Clock())), new Clock());
            Assert.Equal(Mode.Unknown, config.ServiceMode);
            config.AutoDownload = false;
            config.Pos.Available.ProductVersion = new Version(7, 31, 12, 4);
            // A second OlpConfig over the same source object: what it reads can only have come
            // from the first object's setters writing to that source.
            var reloaded = new OlpConfig(new OlpConfigProvider(source, new OlpConfigInitialiser(new Clock())), new Clock());
            Assert.False(reloaded.AutoDownload);
            // Read back through the IReadOnlyOlpConfig product indexer, so the Pos property and
            // the indexer must reach the same POS entry.
            Assert.Equal(new Version(7, 31, 12, 4), ((IReadOnlyOlpConfig)reloaded)[SupportedProduct.POS].Available.ProductVersion);
            // A zero-byte source, not even an XML declaration, still gives a working configuration
            // with defaults.
            var empty = new OlpConfig(new OlpConfigProvider(new InMemoryOlpConfigSource(new byte[0]), new OlpConfigInitialiser(new Clock())), new Clock());
            Assert.True(empty.AutoDownload);
        }
    }
}
