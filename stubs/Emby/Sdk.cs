// Stands in for the host media server's SDK: only the types and members that GarneVio calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.LiveTv;

namespace MediaBrowser.Controller.LiveTv
{
    public interface IListingsProvider
    {
        string Name { get; }
        string Type { get; }
        string SetupUrl { get; }
        Task<List<NameIdPair>> GetLineups(ListingsProviderInfo info, string country, string location, CancellationToken cancellationToken);
        Task Validate(ListingsProviderInfo info, bool validateLogin, bool validateListings);
        Task<List<ChannelInfo>> GetChannels(ListingsProviderInfo info, CancellationToken cancellationToken);
        Task<List<ProgramInfo>> GetProgramsAsync(ListingsProviderInfo info, string channelId, DateTimeOffset startDateUtc, DateTimeOffset endDateUtc, CancellationToken cancellationToken);
    }

    public interface IHasCountries
    {
        Task<string[]> GetCountries(CancellationToken cancellationToken);
    }

    public class ChannelInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Number { get; set; }
        public string CallSign { get; set; }
        public string AffiliateCallSign { get; set; }
        public string ImageUrl { get; set; }
        public string LightLogoImageUrl { get; set; }
        public string LightColorLogoImageUrl { get; set; }
    }

    public class ProgramInfo
    {
        public string Id { get; set; }
        public string ChannelId { get; set; }
        public string Name { get; set; }
        public string Overview { get; set; }
        public string OfficialRating { get; set; }
        public DateTimeOffset StartDate { get; set; }
        public DateTimeOffset EndDate { get; set; }
        public string[] Genres { get; set; } = new string[0];
        public string EpisodeTitle { get; set; }
        public int? SeasonNumber { get; set; }
        public int? EpisodeNumber { get; set; }
        public int? ProductionYear { get; set; }
        public DateTimeOffset? OriginalAirDate { get; set; }
        public string ImageUrl { get; set; }
        public int ImageWidth { get; set; }
        public int ImageHeight { get; set; }
        public string BackdropImageUrl { get; set; }
        public int? Width { get; set; }
        public int? Height { get; set; }
        public ProgramAudio? Audio { get; set; }
        public string ShowId { get; set; }
        public string SeriesId { get; set; }
        public Dictionary<string, string> SeriesProviderIds { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public bool IsNew { get; set; }
        public bool IsRepeat { get; set; }
        public bool IsLive { get; set; }
        public bool IsPremiere { get; set; }
        public bool IsEducational { get; set; }
        public bool Is3D { get; set; }
        public bool IsSeries { get; set; }
        public bool IsMovie { get; set; }
        public bool IsSports { get; set; }
        public bool IsNews { get; set; }
        public bool IsKids { get; set; }
    }
}

namespace MediaBrowser.Model.Dto
{
    public class NameIdPair
    {
        public string Name { get; set; }
        public string Id { get; set; }
    }
}

namespace MediaBrowser.Model.Entities
{
    public enum MetadataProviders
    {
        Zap2It
    }
}

namespace MediaBrowser.Model.LiveTv
{
    public class ListingsProviderInfo
    {
        public string Id { get; set; }
        public string Country { get; set; }
        public string ListingsId { get; set; }
        public string DataVersion { get; set; }
    }

    public enum ProgramAudio
    {
        Stereo,
        DolbyDigital,
        Atmos
    }
}

namespace MediaBrowser.Common.Net
{
    public enum CacheMode
    {
        None,
        Unconditional
    }

    public class HttpRequestSanitation
    {
        public List<string> SanitizeParams { get; } = new List<string>();
    }

    public class HttpRequestOptions
    {
        public string Url { get; set; }
        public string LogUrl { get; set; }
        public CancellationToken CancellationToken { get; set; }
        public TimeSpan CacheLength { get; set; }
        public CacheMode CacheMode { get; set; }
        public int TimeoutMs { get; set; }
        public HttpRequestSanitation Sanitation { get; } = new HttpRequestSanitation();
    }

    public class HttpResponseInfo : IDisposable
    {
        public Stream Content { get; set; }

        public void Dispose()
        {
            Content?.Dispose();
        }
    }

    public interface IHttpClient
    {
        Task<HttpResponseInfo> SendAsync(HttpRequestOptions options, string httpMethod);
    }
}

namespace MediaBrowser.Model.Serialization
{
    public interface IJsonSerializer
    {
        Task<T> DeserializeFromStreamAsync<T>(Stream stream);
        T DeserializeFromString<T>(string text);
    }
}

namespace MediaBrowser.Model.Globalization
{
    public class CountryInfo
    {
        public string TwoLetterISORegionName { get; set; }
        public string ThreeLetterISORegionName { get; set; }
    }

    public interface ILocalizationManager
    {
        CountryInfo FindCountryInfo(ReadOnlySpan<char> country);
    }
}

namespace MediaBrowser.Common.Security
{
    public interface ISecurityManager
    {
        Task<bool> IsFeatureAllowed(string feature, CancellationToken cancellationToken);
    }
}

namespace MediaBrowser.Model.Logging
{
    public interface ILogger
    {
        void Info(string message, params object[] paramList);
    }
}

namespace MediaBrowser.Common.Plugins
{
    public abstract class BasePlugin
    {
        public abstract string Name { get; }

        public static string GetPluginPageUrl(string name)
        {
            return "configurationpage?name=" + name;
        }
    }
}

namespace MediaBrowser.Model.Plugins
{
    public class PluginPageInfo
    {
        public string Name { get; set; }
        public string EmbeddedResourcePath { get; set; }
    }

    public interface IHasWebPages
    {
        IEnumerable<PluginPageInfo> GetPages();
    }
}

namespace MediaBrowser.Model.Services
{
    public static class MyHttpUtility
    {
        /// <summary>
        /// Removes every query parameter whose name is in paramsToRemove, keeping the others in order.
        /// </summary>
        public static string RemoveQueryParamsFromUrl(ReadOnlySpan<char> url, string[] paramsToRemove)
        {
            var text = url.ToString();
            var index = text.IndexOf('?');

            if (index == -1)
            {
                return text;
            }

            var kept = text.Substring(index + 1).Split('&')
                .Where(i => !paramsToRemove.Contains(i.Split('=')[0], StringComparer.OrdinalIgnoreCase));

            var query = string.Join("&", kept);

            return query.Length == 0 ? text.Substring(0, index) : text.Substring(0, index + 1) + query;
        }
    }
}
