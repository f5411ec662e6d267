// Stands in for the host media server's own services, which it hands to GarneVio's constructor.
// Each does the real work on this machine, except SecurityManager: it stands in for the
// subscription's licence server and always refuses.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Common.Net;
using MediaBrowser.Common.Security;
using MediaBrowser.Model.Globalization;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Serialization;
using Newtonsoft.Json;

namespace Emby.Stubs
{
    public class HttpClient : IHttpClient
    {
        private static readonly System.Net.Http.HttpClient _client = new System.Net.Http.HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly ILogger _logger;

        public HttpClient(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// This stub ignores CacheMode and CacheLength and sends every request, whereas the host's
        /// client can answer an Unconditional request from its cache.
        /// </summary>
        public async Task<HttpResponseInfo> SendAsync(HttpRequestOptions options, string httpMethod)
        {
            _logger.Info("HttpClient {0} {1}", httpMethod, options.LogUrl);

            using (var cancellation = CancellationTokenSource.CreateLinkedTokenSource(options.CancellationToken))
            {
                if (options.TimeoutMs > 0)
                {
                    cancellation.CancelAfter(options.TimeoutMs);
                }

                using (var request = new System.Net.Http.HttpRequestMessage(new System.Net.Http.HttpMethod(httpMethod), options.Url))
                using (var response = await _client.SendAsync(request, cancellation.Token).ConfigureAwait(false))
                {
                    // A non-success status throws HttpRequestException here, where the host's
                    // client throws its own HttpException.
                    response.EnsureSuccessStatusCode();
                    var body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    return new HttpResponseInfo { Content = new MemoryStream(body) };
                }
            }
        }
    }

    public class JsonSerializer : IJsonSerializer
    {
        public async Task<T> DeserializeFromStreamAsync<T>(Stream stream)
        {
            using (var reader = new StreamReader(stream))
            {
                return DeserializeFromString<T>(await reader.ReadToEndAsync().ConfigureAwait(false));
            }
        }

        public T DeserializeFromString<T>(string text)
        {
            return JsonConvert.DeserializeObject<T>(text);
        }
    }

    public class LocalizationManager : ILocalizationManager
    {
        private static readonly Lazy<RegionInfo[]> _regions = new Lazy<RegionInfo[]>(() => CultureInfo.GetCultures(CultureTypes.SpecificCultures)
            .Select(i => new RegionInfo(i.Name))
            .ToArray());

        /// <summary>
        /// Matches a two- or three-letter code or an English name, in any case; null when none matches.
        /// </summary>
        public CountryInfo FindCountryInfo(ReadOnlySpan<char> country)
        {
            var name = country.ToString();

            var region = _regions.Value.FirstOrDefault(i =>
                string.Equals(i.TwoLetterISORegionName, name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(i.ThreeLetterISORegionName, name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(i.EnglishName, name, StringComparison.OrdinalIgnoreCase));

            return region == null ? null : new CountryInfo
            {
                TwoLetterISORegionName = region.TwoLetterISORegionName,
                ThreeLetterISORegionName = region.ThreeLetterISORegionName
            };
        }
    }

    public class Logger : ILogger
    {
        public void Info(string message, params object[] paramList)
        {
            Console.WriteLine(message, paramList);
        }
    }

    /// <summary>
    /// Stands in for the subscription's licence server: it always answers no.
    /// </summary>
    public class SecurityManager : ISecurityManager
    {
        public Task<bool> IsFeatureAllowed(string feature, CancellationToken cancellationToken)
        {
            return Task.FromResult(false);
        }
    }
}
