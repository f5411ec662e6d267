/*
 * Exposes one embedded HTML page, garnevio, as the setup page that the provider's SetupUrl names.
 */
using System.Collections.Generic;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Model.Plugins;

namespace GarneVio
{
    /// <summary>
    /// Registers the setup page that Gracenote.SetupUrl names.
    /// </summary>
    public class Plugin : BasePlugin, IHasWebPages
    {
        public override string Name => "GarneVio";

        public IEnumerable<PluginPageInfo> GetPages()
        {
            return new[]
            {
                new PluginPageInfo
                {
                    // Must equal the text after "name=" in SetupUrl. The resource path is built
                    // from GetType().Namespace, which gives GarneVio.garnevio.html for this class.
                    Name = "garnevio",
                    EmbeddedResourcePath = GetType().Namespace + ".garnevio.html"
                }
            };
        }
    }
}
