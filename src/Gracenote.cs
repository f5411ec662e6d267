/*
 * Supplies live TV channel lists, lineups and program guides to the host by calling a remote
 * listings web API and mapping its JSON into ChannelInfo, NameIdPair and ProgramInfo objects. Each
 * of GetChannels, GetLineups and GetProgramsAsync checks the feature licence through the security
 * manager, then builds a URL carrying the API key. It asks the HTTP client to cache the response
 * for a day and logs a copy of the URL with the key removed. Program fetching makes two requests
 * per channel, one for poster-style and one for 16:9 images, and merges them by program Id. Rating
 * bodies are read lazily from an embedded text resource into a shared dictionary, which is used to
 * pick the rating that matches the configured country.
 */
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.LiveTv;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Common.Net;
using MediaBrowser.Model.Serialization;
using MediaBrowser.Model.Services;
using MediaBrowser.Model.Globalization;
using System.IO;
using MediaBrowser.Common.Plugins;
using System.Globalization;
using MediaBrowser.Common.Security;
using MediaBrowser.Model.Logging;

namespace GarneVio
{
    /// <summary>
    /// Implements both the listings-provider and country-list interfaces. Besides the injected
    /// services, an instance holds only the lazily filled rating-body table, so there is no other
    /// state carried between requests.
    /// </summary>
    public class Gracenote : IListingsProvider, IHasCountries
    {
        private readonly IHttpClient _httpClient;
        private readonly ILogger _logger;
        private readonly IJsonSerializer _jsonSerializer;
        private readonly ILocalizationManager _localizationManager;
        private readonly ISecurityManager _securityManager;

        /// <summary>
        /// Stores the injected services; no work or network access happens until a public method is
        /// called.
        /// </summary>
        public Gracenote(ILocalizationManager localizationManager, IHttpClient httpClient, IJsonSerializer jsonSerializer, ILogger logger, ISecurityManager securityManager)
        {
            _localizationManager = localizationManager;
            _httpClient = httpClient;
            _jsonSerializer = jsonSerializer;
            _logger = logger;
            _securityManager = securityManager;
        }

        /// <summary>
        /// Read on each access, so setting the environment variable redirects every request to
        /// another host; otherwise the built-in default is used. GetUrl adds the slash before the
        /// path, so the value should not end with one.
        /// </summary>
        private static string BaseUrl => Environment.GetEnvironmentVariable("GRACENOTE_BASE_URL") ?? "https://data.tmsapi.com/v1.1";
        /// <summary>
        /// Appended as the api_key query parameter by GetUrl; request logs strip it through
        /// ParamsToRemoveFromLog and the sanitizer registration.
        /// </summary>
        private const string ApiKey = "YOUR_API_KEY";

        /// <summary>
        /// Maps a rating body name to its country, ignoring case. It stays null until EnsureRatings
        /// runs, and FillRatingCountryCode treats null as having no mapping.
        /// </summary>
        private Dictionary<string, CountryInfo> _ratingBodies;

        /// <summary>
        /// Loads the table once per instance on first use. GetProgramsAsync calls this before
        /// mapping programs so that FindBestRating can resolve body names.
        /// </summary>
        private void EnsureRatings()
        {
            if (_ratingBodies == null)
            {
                _ratingBodies = LoadRatings();
            }
        }

        /// <summary>
        /// Reads the embedded resource named after this type's namespace plus '.ratings.txt', with
        /// one 'body|country' pair per line. For a line 'X|  ABC ' the country part is trimmed and
        /// looked up, and if found, X maps to that country. Blank lines, lines without exactly two
        /// non-empty parts, and unknown countries are skipped; unknown countries are only logged. A
        /// later line with the same body replaces the earlier one.
        /// </summary>
        private Dictionary<string, CountryInfo> LoadRatings()
        {
            var type = GetType();

            _logger.Info("Loading Gracenote ratings bodies");

            var ratings = new Dictionary<string, CountryInfo>(StringComparer.OrdinalIgnoreCase);

            using (var stream = type.Assembly.GetManifestResourceStream(type.Namespace + ".ratings.txt"))
            {
                using (var reader = new StreamReader(stream))
                {
                    string line;

                    while ((line = reader.ReadLine()) != null)
                    {
                        if (string.IsNullOrEmpty(line))
                        {
                            continue;
                        }

                        // RemoveEmptyEntries means 'a||b' still yields two parts and is used,
                        // while 'a|' yields one part and is dropped.
                        var parts = line.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

                        if (parts.Length == 2)
                        {
                            // The body name is not trimmed, so it must match a rating's body
                            // exactly apart from letter case.
                            var body = parts[0];
                            var countryInfo = _localizationManager.FindCountryInfo(parts[1].Trim().AsSpan());
                            if (countryInfo != null)
                            {
                                ratings[body] = countryInfo;
                                _logger.Info("Gracenote ratings body: {0}: {1}", countryInfo.TwoLetterISORegionName, body);
                            }
                            else
                            {
                                _logger.Info("Gracenote ratings body unknown country: {0}: {1}", parts[1], body);
                            }
                        }
                    }
                }
            }

            return ratings;
        }

        /// <summary>
        /// Builds BaseUrl, a slash, the path and the api_key parameter. Callers append further
        /// parameters with '&amp;', relying on the query string having already been started here.
        /// </summary>
        private string GetUrl(string name)
        {
            return BaseUrl + "/" + name + "?api_key=" + ApiKey;
        }

        public string Name => "GarneVio";
        public string Type => "embygn";

        public string SetupUrl => BasePlugin.GetPluginPageUrl("garnevio");

        /// <summary>
        /// Throws when the security manager does not allow the feature. This stops GetChannels,
        /// GetLineups and GetProgramsAsync before any HTTP request is sent.
        /// </summary>
        private async Task EnsurePremiere(CancellationToken cancellationToken)
        {
            var isPremiereValidated = await _securityManager.IsFeatureAllowed("GNData", cancellationToken);


            if (!isPremiereValidated)
            {
                throw new Exception("Live TV requires an active Emby Premiere subscription.");
            }
        }

        /// <summary>
        /// Names of query parameters removed from URLs written to logs.
        /// </summary>
        private string[] ParamsToRemoveFromLog = new string[] { "api_key" };

        /// <summary>
        /// Returns the URL without the parameters above; the result is assigned to LogUrl so the
        /// key does not reach log output.
        /// </summary>
        private string GetUrlToLog(ReadOnlySpan<char> url)
        {
            return MyHttpUtility.RemoveQueryParamsFromUrl(url, ParamsToRemoveFromLog);
        }

        /// <summary>
        /// Lists the channels of the configured lineup. It validates the lineup id, checks the
        /// licence, and then fetches the lineup's channel list with enhanced call signs, using
        /// CacheMode.Unconditional and a one-day cache length. A null JSON result yields an empty
        /// list; otherwise each entry is mapped through ToChannelInfo in response order.
        /// </summary>
        public async Task<List<ChannelInfo>> GetChannels(ListingsProviderInfo info, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(info.ListingsId))
            {
                throw new ArgumentNullException("info.ListingsId");
            }

            await EnsurePremiere(cancellationToken).ConfigureAwait(false);

            var listingsId = info.ListingsId;

            var httpOptions = new HttpRequestOptions()
            {
                Url = GetUrl("lineups/" + listingsId + "/channels") + "&enhancedCallSign=true",
                CancellationToken = cancellationToken,
                CacheLength = TimeSpan.FromDays(1),
                CacheMode = CacheMode.Unconditional,
                TimeoutMs = Convert.ToInt32(TimeSpan.FromMinutes(1).TotalMilliseconds)
            };
            httpOptions.LogUrl = GetUrlToLog(httpOptions.Url.AsSpan());
            // Also registers api_key with the HTTP client's sanitizer, separately from the LogUrl
            // copy above.
            httpOptions.Sanitation.SanitizeParams.Add("api_key");

            using (var httpResponse = await _httpClient.SendAsync(httpOptions, "GET").ConfigureAwait(false))
            {
                using (var response = httpResponse.Content)
                {
                    var channelList = await _jsonSerializer.DeserializeFromStreamAsync<GracenoteChannel[]>(response).ConfigureAwait(false);
                    if (channelList == null)
                    {
                        return new List<ChannelInfo>();
                    }
                    return channelList.Select(ToChannelInfo).ToList();
                }
            }
        }

        /// <summary>
        /// Maps one station. Name prefers callSign and falls back to affiliateCallSign when
        /// callSign is null or empty. Id is the station id, which later reaches GetProgramsAsync as
        /// channelId.
        /// </summary>
        private ChannelInfo ToChannelInfo(GracenoteChannel info)
        {
            var channelInfo = new ChannelInfo()
            {
                CallSign = info.callSign,
                AffiliateCallSign = info.affiliateCallSign,
                Number = info.channel,
                Name = string.IsNullOrEmpty(info.callSign) ? info.affiliateCallSign : info.callSign,
                Id = info.stationId
            };

            // Logo URLs are set only when the image path is non-empty. The plain variant keeps the
            // path as given, while the light variants rewrite its style token and may be null when
            // no token can be placed.
            if (info.preferredImage != null && !string.IsNullOrEmpty(info.preferredImage.uri))
            {
                channelInfo.ImageUrl = GetLogoVariant(info.preferredImage.uri, null);
                channelInfo.LightLogoImageUrl = GetLogoVariant(info.preferredImage.uri, "lw");
                channelInfo.LightColorLogoImageUrl = GetLogoVariant(info.preferredImage.uri, "ld");
            }

            return channelInfo;
        }

        /// <summary>
        /// Returns the image host prefix plus the path, optionally switching a logo style token.
        /// With variant 'lw', 'a_ll_b.png' becomes 'a_lw_b.png'. A path with none of the four known
        /// tokens, such as 'abc_x.png', gets the token at its first underscore, giving
        /// 'abc_lw_x.png'. Paths containing 'generic', and calls with a null or empty variant, are
        /// only prefixed. Unless allowDefault is set, a path where no token could be placed returns
        /// null.
        /// </summary>
        private string GetLogoVariant(string url, string variant, bool allowDefault = false)
        {
            if (!string.IsNullOrEmpty(variant) && url.IndexOf("generic", StringComparison.OrdinalIgnoreCase) == -1)
            {
                var replacement = "_" + variant + "_";

                // http://developer.tmsimg.com/Gracenote_TMS_API_Reference_v1.1.pdf
                url = StringCompatibility.Replace(url, "_ld_", replacement, StringComparison.OrdinalIgnoreCase);
                url = StringCompatibility.Replace(url, "_lg_", replacement, StringComparison.OrdinalIgnoreCase);
                url = StringCompatibility.Replace(url, "_ll_", replacement, StringComparison.OrdinalIgnoreCase);
                url = StringCompatibility.Replace(url, "_lw_", replacement, StringComparison.OrdinalIgnoreCase);

                // Reached when none of the four tokens was present; the first underscore itself is
                // replaced by the token. An underscore in the last position is left alone, which
                // leads to null below.
                if (url.IndexOf(replacement, StringComparison.OrdinalIgnoreCase) == -1)
                {
                    var index = url.IndexOf('_');

                    if (index != -1 && index < url.Length - 1)
                    {
                        url = url.Substring(0, index) + replacement + url.Substring(index + 1);
                    }
                }

                if (!allowDefault)
                {
                    if (url.IndexOf(replacement, StringComparison.OrdinalIgnoreCase) == -1)
                    {
                        return null;
                    }
                }
            }

            return "https://emby.tmsimg.com/" + url;
        }

        /// <summary>
        /// A fixed set of three-letter region codes offered for lineup search; GetLineups
        /// normalizes whatever country it receives to the three-letter form.
        /// </summary>
        public Task<string[]> GetCountries(CancellationToken cancellationToken)
        {
            return Task.FromResult(new string[] { "USA", "GBR", "CAN" });
        }

        /// <summary>
        /// Searches lineups by country and postal code. The country is converted to its
        /// three-letter ISO code when the localization manager recognizes it, and is otherwise
        /// passed through as given. An empty country or location throws before the licence check
        /// and the request. Each lineup becomes a NameIdPair through ToLineupInfo.
        /// </summary>
        public async Task<List<NameIdPair>> GetLineups(ListingsProviderInfo info, string country, string location, CancellationToken cancellationToken)
        {
            var countryInfo = _localizationManager.FindCountryInfo(country.AsSpan());

            if (countryInfo != null)
            {
                country = countryInfo.ThreeLetterISORegionName;
            }

            if (string.IsNullOrEmpty(country))
            {
                throw new ArgumentNullException("country");
            }

            if (string.IsNullOrEmpty(location))
            {
                throw new ArgumentNullException("location");
            }

            await EnsurePremiere(cancellationToken).ConfigureAwait(false);

            var httpOptions = new HttpRequestOptions()
            {
                Url = GetUrl("lineups") + "&country=" + country
                    + "&postalCode=" + location,
                CancellationToken = cancellationToken,
                CacheLength = TimeSpan.FromDays(1),
                CacheMode = CacheMode.Unconditional,
                TimeoutMs = Convert.ToInt32(TimeSpan.FromMinutes(1).TotalMilliseconds)
            };
            httpOptions.LogUrl = GetUrlToLog(httpOptions.Url.AsSpan());
            httpOptions.Sanitation.SanitizeParams.Add("api_key");

            using (var httpResponse = await _httpClient.SendAsync(httpOptions, "GET").ConfigureAwait(false))
            {
                using (var response = httpResponse.Content)
                {
                    var lineups = await _jsonSerializer.DeserializeFromStreamAsync<GracenoteLineup[]>(response).ConfigureAwait(false);

                    if (lineups == null)
                    {
                        return new List<NameIdPair>();
                    }

                    return lineups.Where(FilterLineup).Select(ToLineupInfo).ToList();
                }
            }
        }

        private bool FilterLineup(GracenoteLineup lineup)
        {
            return true;
        }

        /// <summary>
        /// The name combines the lineup name with its location and type in parentheses, each
        /// included only when non-empty. For example, name 'Cable', location 'Town' and type
        /// 'CABLE' give 'Cable (Town CABLE)', and with neither extra the name is unchanged. Id is
        /// the lineupId, which later serves as ListingsId.
        /// </summary>
        private NameIdPair ToLineupInfo(GracenoteLineup lineup)
        {
            var info = new NameIdPair();
            info.Name = lineup.name;
            info.Id = lineup.lineupId;

            var extra = new List<string>();

            if (!string.IsNullOrEmpty(lineup.location))
            {
                extra.Add(lineup.location);
            }

            if (!string.IsNullOrEmpty(lineup.type))
            {
                extra.Add(lineup.type);
            }

            if (extra.Count > 0)
            {
                info.Name += " (" + string.Join(" ", extra.ToArray()) + ")";
            }

            return info;
        }

        /// <summary>
        /// Produces the calendar date in the value's own offset followed by midnight UTC, so the
        /// time of day is dropped. Any time on a given day becomes that day's T00:00Z.
        /// </summary>
        private string FormatDate(DateTimeOffset date)
        {
            return date.ToString("yyyy-MM-dd") + "T00:00Z";
        }

        /// <summary>
        /// Public entry point for a channel's guide. It fetches airings twice: first with image
        /// text and 2x3 images, which supplies every program and its poster, and then without text
        /// and with 16x9 images, which is used only for backdrops. Programs from the second set are
        /// matched to the first by Id, and those absent from the first set are ignored. The result
        /// is sorted by start date.
        /// </summary>
        public async Task<List<ProgramInfo>> GetProgramsAsync(ListingsProviderInfo info, string channelId, DateTimeOffset startDateUtc, DateTimeOffset endDateUtc, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(info.ListingsId))
            {
                throw new ArgumentNullException("lineupId");
            }

            await EnsurePremiere(cancellationToken).ConfigureAwait(false);

            var allPrograms = await GetProgramsAsync(info, channelId, startDateUtc, endDateUtc, true, "2x3", cancellationToken).ConfigureAwait(false);

            var withImages = await GetProgramsAsync(info, channelId, startDateUtc, endDateUtc, false, "16x9", cancellationToken).ConfigureAwait(false);

            foreach (var program in withImages.Values.ToArray())
            {
                ProgramInfo parent;
                if (allPrograms.TryGetValue(program.Id, out parent))
                {
                    // Size is checked only when both dimensions are known, so an image with no
                    // size still becomes the backdrop. A 1920x1080 image gives 1.7778 and is kept,
                    // while a 4:3 image gives 1.3333, differs by about 0.44 and is skipped.
                    if (program.ImageWidth > 0 && program.ImageHeight > 0)
                    {
                        double width = program.ImageWidth;
                        double height = program.ImageHeight;

                        // Only use these if they're 16x9, otherwise it can interfere with cropping later
                        if (Math.Abs((width / height) - 1.777778) > .2)
                        {
                            continue;
                        }
                    }
                    parent.BackdropImageUrl = program.ImageUrl;
                }
            }

            return allPrograms.Values.OrderBy(i => i.StartDate).ToList();
        }

        /// <summary>
        /// Builds the airings URL for one station and lineup with the requested image options and
        /// date window, reads the JSON as a string, and maps each airing with ToProgramInfo,
        /// dropping null results. Results are keyed by ProgramInfo.Id, ignoring case, so when two
        /// airings produce the same Id only the later one is kept. A null deserialization returns
        /// an empty dictionary.
        /// </summary>
        private async Task<Dictionary<string, ProgramInfo>> GetProgramsAsync(ListingsProviderInfo info, string channelId, DateTimeOffset startDateUtc, DateTimeOffset endDateUtc, bool imageText, string imageAspect, CancellationToken cancellationToken)
        {
            var lineupId = info.ListingsId;

            if (string.IsNullOrEmpty(lineupId))
            {
                throw new ArgumentNullException("lineupId");
            }

            var url = GetUrl("stations/" + channelId + "/airings");

            url += "&lineupId=" + lineupId;
            url += "&imageAspectTV=" + imageAspect;
            url += "&imageText=" + imageText.ToString().ToLowerInvariant();
            url += "&imageSize=Lg";

            url += "&startDateTime=" + FormatDate(startDateUtc);
            // The end date moves forward a day because FormatDate truncates to midnight; without
            // this, airings during the final requested day would be left out.
            url += "&endDateTime=" + FormatDate(endDateUtc.AddDays(1));

            var httpOptions = new HttpRequestOptions()
            {
                Url = url,
                CancellationToken = cancellationToken,
                CacheLength = TimeSpan.FromDays(1),
                CacheMode = CacheMode.Unconditional,
                TimeoutMs = Convert.ToInt32(TimeSpan.FromMinutes(1).TotalMilliseconds)
            };
            httpOptions.LogUrl = GetUrlToLog(httpOptions.Url.AsSpan());
            httpOptions.Sanitation.SanitizeParams.Add("api_key");

            var dict = new Dictionary<string, ProgramInfo>(StringComparer.OrdinalIgnoreCase);

            using (var httpResponse = await _httpClient.SendAsync(httpOptions, "GET").ConfigureAwait(false))
            {
                using (var response = httpResponse.Content)
                {
                    using (var reader = new StreamReader(response))
                    {
                        var json = await reader.ReadToEndAsync().ConfigureAwait(false);

                        var programs = _jsonSerializer.DeserializeFromString<GracenoteProgram[]>(json);

                        if (programs == null)
                        {
                            return dict;
                        }

                        // A DataVersion that is missing or not an integer leaves 0, which selects
                        // the older series heuristics in ToProgramInfo.
                        int listingsDataVersion = 0;

                        int.TryParse(info.DataVersion, NumberStyles.Integer, CultureInfo.InvariantCulture, out listingsDataVersion);

                        // Holds at most one country, taken from the provider settings when it
                        // resolves; FindBestRating prefers ratings from that country.
                        var countries = new List<CountryInfo>();
                        if (!string.IsNullOrEmpty(info.Country))
                        {
                            var countryInfo = _localizationManager.FindCountryInfo(info.Country.AsSpan());

                            if (countryInfo != null)
                            {
                                countries.Add(countryInfo);
                            }
                        }

                        // Must run before the mapping loop, since FindBestRating reads
                        // _ratingBodies through FillRatingCountryCode.
                        EnsureRatings();

                        foreach (var program in programs.Select(i => ToProgramInfo(info, listingsDataVersion, i, channelId, countries)).Where(i => i != null))
                        {
                            dict[program.Id] = program;
                        }

                        return dict;
                    }
                }
            }
        }

        /// <summary>
        /// Sets each rating's countryCode from its body, modifying the ratings in place. Countries
        /// are tried in list order, and the first rating matching a country is returned. With no
        /// match, or an empty country list, the first rating is returned; the result is null only
        /// for an empty rating list.
        /// </summary>
        private GracenoteProgramRating FindBestRating(List<GracenoteProgramRating> ratings, List<CountryInfo> countries)
        {
            foreach (var rating in ratings)
            {
                FillRatingCountryCode(rating);
            }

            foreach (var country in countries)
            {
                foreach (var rating in ratings)
                {
                    if (string.Equals(rating.countryCode, country.TwoLetterISORegionName, StringComparison.OrdinalIgnoreCase))
                    {
                        return rating;
                    }
                }
            }

            return ratings.FirstOrDefault();
        }

        /// <summary>
        /// Leaves countryCode untouched when the body is empty, the table is not loaded, or the
        /// body is unknown; lookups ignore case.
        /// </summary>
        private void FillRatingCountryCode(GracenoteProgramRating rating)
        {
            var bodyKey = rating.body;

            if (string.IsNullOrEmpty(bodyKey))
            {
                return;
            }

            Dictionary<string, CountryInfo> dictionary = _ratingBodies;

            if (dictionary == null)
            {
                return;
            }

            CountryInfo countryInfo;
            if (dictionary.TryGetValue(bodyKey, out countryInfo))
            {
                rating.countryCode = countryInfo.TwoLetterISORegionName;
            }
        }

        /// <summary>
        /// Rating codes treated as no rating. They are compared ignoring case, after the TV hyphen
        /// normalization in ToProgramInfo.
        /// </summary>
        private readonly string[] _invalidRatings = new [] { "N/A", "Not Rated", "Passed" };

        /// <summary>
        /// Converts one airing into a ProgramInfo, or returns null when the airing has no program
        /// block. Flags come from the airing's qualifiers. Title, description, images, genres,
        /// episode data, series identity and ratings come from the program block, with airing-level
        /// ratings taking priority over program-level ones.
        /// </summary>
        private ProgramInfo ToProgramInfo(ListingsProviderInfo listingsProviderInfo, int listingsDataVersion, GracenoteProgram gracenoteProgram, string channelId, List<CountryInfo> countries)
        {
            var info = new ProgramInfo
            {
                ChannelId = channelId,
                StartDate = gracenoteProgram.startTime,
                EndDate = gracenoteProgram.endTime
            };

            // Exact names are matched first, then substring tests. 'UHD' is tested before 'HD'
            // because it contains 'HD'. Resolution is set only once, so the first resolution
            // qualifier in the list wins, while a later audio qualifier overwrites an earlier one.
            if (gracenoteProgram.qualifiers != null)
            {
                foreach (var qualifier in gracenoteProgram.qualifiers)
                {
                    if (string.Equals(qualifier, "New", StringComparison.OrdinalIgnoreCase))
                    {
                        info.IsNew = true;
                    }
                    else if (string.Equals(qualifier, "Repeat", StringComparison.OrdinalIgnoreCase))
                    {
                        info.IsRepeat = true;
                    }
                    else if (string.Equals(qualifier, "Live", StringComparison.OrdinalIgnoreCase))
                    {
                        info.IsLive = true;
                    }
                    else if (string.Equals(qualifier, "EI", StringComparison.OrdinalIgnoreCase))
                    {
                        info.IsEducational = true;
                    }
                    else if (string.Equals(qualifier, "atmos", StringComparison.OrdinalIgnoreCase))
                    {
                        info.Audio = ProgramAudio.Atmos;
                    }
                    else if (string.Equals(qualifier, "dd 5.1", StringComparison.OrdinalIgnoreCase))
                    {
                        info.Audio = ProgramAudio.DolbyDigital;
                    }
                    else if (string.Equals(qualifier, "dd", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(qualifier, "dolby", StringComparison.OrdinalIgnoreCase))
                    {
                        info.Audio = ProgramAudio.DolbyDigital;
                    }
                    else if (string.Equals(qualifier, "Stereo", StringComparison.OrdinalIgnoreCase))
                    {
                        info.Audio = ProgramAudio.Stereo;
                    }
                    else if (string.Equals(qualifier, "3D", StringComparison.OrdinalIgnoreCase))
                    {
                        info.Is3D = true;
                    }
                    else if (qualifier.IndexOf("Premiere", StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        info.IsPremiere = true;
                    }
                    else if (qualifier.IndexOf("UHD", StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        if (!info.Width.HasValue)
                        {
                            info.Width = 3840;
                            info.Height = 2160;
                        }
                    }
                    else if (qualifier.IndexOf("HD", StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        if (!info.Width.HasValue)
                        {
                            info.Width = 1920;
                            info.Height = 1080;
                        }
                    }
                }
            }

            #region ProgramInfo

            var gracenoteProgramInfo = gracenoteProgram.program;
            if (gracenoteProgramInfo == null)
            {
                return null;
            }

            // Airing ratings are used when present and non-empty; otherwise the program's own list
            // is used.
            var ratings = gracenoteProgram.ratings;

            if (ratings == null || ratings.Count == 0)
            {
                ratings = gracenoteProgramInfo.ratings;
            }

            var id = gracenoteProgramInfo.tmsId;

            if (ratings != null && ratings.Count > 0)
            {
                var rating = FindBestRating(ratings, countries);

                var ratingString = rating == null ? null : rating.code;

                if (!string.IsNullOrEmpty(ratingString))
                {
                    // Inserts a hyphen after TV and collapses doubled hyphens, so 'TVPG' and
                    // 'TV-PG' both become 'TV-PG', and 'TV14' becomes 'TV-14'.
                    info.OfficialRating = ratingString.Replace("TV", "TV-").Replace("--", "-");

                    if (_invalidRatings.Contains(info.OfficialRating, StringComparer.OrdinalIgnoreCase))
                    {
                        info.OfficialRating = null;
                    }
                }
            }

            // Joins tmsId, the start time's ticks and the channel id with 'T' and 'C' separators.
            // The same program airing at another time or on another channel therefore gets a
            // distinct Id, and this Id is the key used to merge the two image passes.
            info.Id = id + "T" + info.StartDate.Ticks.ToString(CultureInfo.InvariantCulture) + "C" + channelId;
            info.Name = gracenoteProgramInfo.title;

            if (gracenoteProgramInfo.preferredImage != null)
            {
                // The image path is prefixed whenever an image block exists. Size is copied only
                // when both dimensions are positive, and GetProgramsAsync uses that size for its
                // 16:9 test.
                info.ImageUrl = "https://emby.tmsimg.com/" + gracenoteProgramInfo.preferredImage.uri;
                if (gracenoteProgramInfo.preferredImage.width > 0 && gracenoteProgramInfo.preferredImage.height > 0)
                {
                    info.ImageWidth = gracenoteProgramInfo.preferredImage.width;
                    info.ImageHeight = gracenoteProgramInfo.preferredImage.height;
                }
            }

            if (!string.IsNullOrEmpty(gracenoteProgramInfo.longDescription))
            {
                info.Overview = gracenoteProgramInfo.longDescription;
            }
            else if (!string.IsNullOrEmpty(gracenoteProgramInfo.shortDescription))
            {
                info.Overview = gracenoteProgramInfo.shortDescription;
            }

            if (gracenoteProgramInfo.genres != null)
            {
                info.Genres = gracenoteProgramInfo.genres;
                // IsNews is set only when a genre list exists, by matching 'news' while ignoring
                // case.
                info.IsNews = info.Genres.Contains("news", StringComparer.OrdinalIgnoreCase);
            }

            if (gracenoteProgramInfo.seasonNum > 0)
            {
                info.SeasonNumber = gracenoteProgramInfo.seasonNum;
            }

            if (gracenoteProgramInfo.episodeNum > 0)
            {
                info.EpisodeNumber = gracenoteProgramInfo.episodeNum;
            }

            if (!string.IsNullOrEmpty(gracenoteProgramInfo.episodeTitle))
            {
                info.EpisodeTitle = gracenoteProgramInfo.episodeTitle;
            }
            else if (!string.IsNullOrEmpty(gracenoteProgramInfo.eventTitle))
            {
                info.EpisodeTitle = gracenoteProgramInfo.eventTitle;
            }

            string showId = id;

            // With DataVersion 1 or higher, only a non-empty seriesId marks a series. Older
            // configurations also accept an 'SH' id of at least 14 characters, a Series subtype or
            // an Episode entity type.
            if (listingsDataVersion >= 1)
            {
                info.IsSeries = !string.IsNullOrEmpty(gracenoteProgramInfo.seriesId);
            }
            else
            {
                info.IsSeries = !string.IsNullOrEmpty(gracenoteProgramInfo.seriesId) ||
                (showId.StartsWith("SH", StringComparison.OrdinalIgnoreCase) && showId.Length >= 14) ||
                    string.Equals(gracenoteProgramInfo.subType, "Series", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(gracenoteProgramInfo.entityType, "Episode", StringComparison.OrdinalIgnoreCase);
            }

            // An 'SH' id ending in '0000' is replaced by this airing's own Id, so such programs
            // are not grouped together as one show.
            if (showId.StartsWith("SH", StringComparison.OrdinalIgnoreCase) && showId.EndsWith("0000", StringComparison.OrdinalIgnoreCase))
            {
                showId = info.Id;
            }

            info.ShowId = showId;

            if (string.Equals(gracenoteProgramInfo.entityType, "Sports", StringComparison.OrdinalIgnoreCase))
            {
                info.IsSports = true;
            }
            else if (string.Equals(gracenoteProgramInfo.entityType, "Movie", StringComparison.OrdinalIgnoreCase))
            {
                info.IsMovie = true;
            }

            if (string.Equals(gracenoteProgramInfo.audience, "Children", StringComparison.OrdinalIgnoreCase) ||
                info.Genres.Contains("children", StringComparer.OrdinalIgnoreCase))
            {
                info.IsKids = true;
            }

            // For a series, SeriesId starts as the first ten characters of tmsId and is replaced
            // by seriesId under DataVersion 1 or higher. The Zap2It provider id keeps the
            // ten-character prefix in either case. Series airings not flagged as new, live, news
            // or sports are marked as repeats.
            if (info.IsSeries)
            {
                info.SeriesId = id.Substring(0, 10);

                if (listingsDataVersion >= 1)
                {
                    info.SeriesId = gracenoteProgramInfo.seriesId;
                }

                info.SeriesProviderIds["gracenote"] = gracenoteProgramInfo.seriesId;
                info.SeriesProviderIds[MetadataProviders.Zap2It.ToString()] = id.Substring(0, 10);

                if (!info.IsNew && !info.IsLive && !info.IsNews && !info.IsSports)
                {
                    info.IsRepeat = true;
                }
            }

            // News and sports programs get no production year or original air date. When
            // origAirDate is present and releaseYear is not positive, the year is taken from the
            // parsed air date.
            if (!info.IsNews && !info.IsSports)
            {
                if (gracenoteProgramInfo.releaseYear > 0)
                {
                    info.ProductionYear = gracenoteProgramInfo.releaseYear;
                }

                if (!string.IsNullOrEmpty(gracenoteProgramInfo.origAirDate))
                {
                    if (!info.IsNews && !info.IsSports)
                    {
                        if (gracenoteProgramInfo.releaseYear > 0)
                        {
                            info.ProductionYear = gracenoteProgramInfo.releaseYear;
                        }

                        info.OriginalAirDate = DateTimeOffset.Parse(gracenoteProgramInfo.origAirDate);

                        if (!info.ProductionYear.HasValue)
                        {
                            info.ProductionYear = info.OriginalAirDate.Value.Year;
                        }
                    }
                }
            }
            #endregion

            return info;
        }

        /// <summary>
        /// Requires a country and a listings id, throwing ArgumentException otherwise. A
        /// configuration with no Id yet is treated as new and marked DataVersion '1', which
        /// switches ToProgramInfo to the seriesId-only series test, while existing configurations
        /// keep their stored version. No network call is made.
        /// </summary>
        public Task Validate(ListingsProviderInfo info, bool validateLogin, bool validateListings)
        {
            if (string.IsNullOrEmpty(info.Country))
            {
                throw new ArgumentException("Country is required");
            }
            if (string.IsNullOrEmpty(info.ListingsId))
            {
                throw new ArgumentException("Listings Id is required");
            }

            if (string.IsNullOrEmpty(info.Id))
            {
                info.DataVersion = "1";
            }

            return Task.CompletedTask;
        }
    }

    public class GracenoteLineupMso
    {
        public string id { get; set; }
        public string name { get; set; }
    }
    /// <summary>
    /// A lineup entry from the lineup search; within this file, only name, lineupId, location and
    /// type are read, by ToLineupInfo.
    /// </summary>
    public class GracenoteLineup
    {
        public string type { get; set; }
        public string device { get; set; }
        public string lineupId { get; set; }
        public string name { get; set; }
        public string location { get; set; }
        public GracenoteLineupMso mso { get; set; }
    }

    /// <summary>
    /// Channel logo data. Width and height are strings here, unlike the integer sizes of program
    /// images, and only uri is read in this file.
    /// </summary>
    public class GracenoteChannelPreferredImage
    {
        public string width { get; set; }
        public string height { get; set; }
        public string uri { get; set; }
        public string category { get; set; }
        public string primary { get; set; }
    }

    public class GracenoteChannel
    {
        public string stationId { get; set; }
        public string callSign { get; set; }
        public string affiliateCallSign { get; set; }
        public string affiliateId { get; set; }
        public string channel { get; set; }

        public GracenoteChannelPreferredImage preferredImage { get; set; }
    }

    /// <summary>
    /// countryCode is overwritten by FillRatingCountryCode when the body is known, and is then
    /// compared with the preferred country's two-letter code.
    /// </summary>
    public class GracenoteProgramRating
    {
        public string body { get; set; }
        public string code { get; set; }
        public string subRating { get; set; }
        public string countryCode { get; set; }
    }

    /// <summary>
    /// Program image data; ToProgramInfo reads uri and copies width and height only when both are
    /// positive.
    /// </summary>
    public class GracenoteProgramPreferredImage
    {
        public int width { get; set; }
        public int height { get; set; }
        public string uri { get; set; }
        public string category { get; set; }
        public string text { get; set; }
        public string primary { get; set; }
        public string tier { get; set; }
    }

    public class GracenoteProgramInfo
    {
        public string tmsId { get; set; }
        public string seriesId { get; set; }
        public string subType { get; set; }
        public string entityType { get; set; }
        public string title { get; set; }
        public string episodeTitle { get; set; }
        public string eventTitle { get; set; }
        public string longDescription { get; set; }
        public string shortDescription { get; set; }
        public string[] genres { get; set; }
        public string audience { get; set; }
        public int seasonNum { get; set; }
        public int episodeNum { get; set; }
        public int releaseYear { get; set; }
        public string origAirDate { get; set; }
        public List<GracenoteProgramRating> ratings { get; set; }
        public GracenoteProgramPreferredImage preferredImage { get; set; }
    }

    /// <summary>
    /// One airing. The times and qualifiers describe the broadcast, and program holds the program
    /// details; a null program makes ToProgramInfo skip the airing.
    /// </summary>
    public class GracenoteProgram
    {
        public DateTimeOffset startTime { get; set; }
        public DateTimeOffset endTime { get; set; }
        public List<string> qualifiers { get; set; }
        public List<GracenoteProgramRating> ratings { get; set; }
        public GracenoteProgramInfo program { get; set; }
    }
}
