using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Emby.Stubs;
using GracenoteApi;
using MediaBrowser.Common.Security;
using MediaBrowser.Model.LiveTv;
using Xunit;

namespace GarneVio.Tests
{
    public class GracenoteTests
    {
        /// <summary>
        /// A lineup in the data file for country USA and postal code 10001, which the lineup test
        /// expects to come first.
        /// </summary>
        private const string Lineup = "USA-NY31519-X";
        /// <summary>
        /// Prefix that the provider puts on every image file name, as the asserts show.
        /// </summary>
        private const string ImageHost = "https://emby.tmsimg.com/";

        // One data API stand-in for the whole run, since GRACENOTE_BASE_URL is process-wide.
        private static readonly Lazy<GracenoteApiServer> _api = new Lazy<GracenoteApiServer>(() =>
        {
            // Port 0 makes the operating system pick a free loopback port, which is freed at once
            // for the server to bind.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // Lazy's default thread safety runs this factory once, so concurrent first callers
            // share one server and one base URL.
            Environment.SetEnvironmentVariable("GRACENOTE_BASE_URL", "http://127.0.0.1:" + port + "/v1.1");
            return new GracenoteApiServer(port);
        });

        private class AllowingSecurityManager : ISecurityManager
        {
            public Task<bool> IsFeatureAllowed(string feature, CancellationToken cancellationToken)
            {
                // Grants only a feature named GNData and refuses any other name.
                return Task.FromResult(feature == "GNData");
            }
        }

        private static Gracenote Create(ISecurityManager securityManager = null)
        {
            // Touching Value starts the server and sets the base URL before the provider below is
            // created.
            _ = _api.Value;
            var logger = new Logger();
            return new Gracenote(new LocalizationManager(), new HttpClient(logger), new JsonSerializer(), logger, securityManager ?? new AllowingSecurityManager());
        }

        [Fact]
        public async Task OffersTheLineupCountries()
        {
            // Three-letter codes, in exactly this order.
            Assert.Equal(new[] { "USA", "GBR", "CAN" }, await Create().GetCountries(CancellationToken.None));
        }

        [Fact]
        public async Task ValidateRequiresCountryAndListingsAndStampsOnlyNewEntries()
        {
            var gracenote = Create();

            // An entry missing either Country or ListingsId is rejected with ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => gracenote.Validate(new ListingsProviderInfo { ListingsId = "L" }, false, true));
            await Assert.ThrowsAsync<ArgumentException>(() => gracenote.Validate(new ListingsProviderInfo { Country = "USA" }, false, true));

            var added = new ListingsProviderInfo { Country = "USA", ListingsId = "L" };
            await gracenote.Validate(added, false, true);
            // An entry without an Id counts as newly added and is stamped with data version "1".
            Assert.Equal("1", added.DataVersion);

            // An entry that already has an Id keeps a null DataVersion, so it stays on the older
            // rules that the data-version-zero test covers.
            var existing = new ListingsProviderInfo { Id = "1", Country = "USA", ListingsId = "L" };
            await gracenote.Validate(existing, false, true);
            Assert.Null(existing.DataVersion);
        }

        [Fact]
        public async Task LineupsOfACountryInAnyFormAreNamedWithLocationAndType()
        {
            var gracenote = Create();

            // "US" is a two-letter code, yet it still finds the USA lineups.
            var lineups = await gracenote.GetLineups(new ListingsProviderInfo(), "US", "10001", CancellationToken.None);

            // Each name is the lineup name followed by its location and type in parentheses.
            Assert.Equal(new[] { "Spectrum (New York CABLE)", "Antenna (New York OTA)" }, lineups.Select(i => i.Name));
            Assert.Equal(Lineup, lineups[0].Id);
            // An empty postal code gives ArgumentNullException, not ArgumentException's base type.
            await Assert.ThrowsAsync<ArgumentNullException>(() => gracenote.GetLineups(new ListingsProviderInfo(), "US", "", CancellationToken.None));
        }

        [Fact]
        public async Task ChannelsTakeTheAffiliateNameAndLightLogoVariants()
        {
            var channels = await Create().GetChannels(new ListingsProviderInfo { ListingsId = Lineup }, CancellationToken.None);

            // The first channel has the name WABC and the second NBC.
            Assert.Equal(new[] { "WABC", "NBC" }, channels.Select(i => i.Name));
            // The h3 logo comes in three variants, ll, lw and ld, for ImageUrl, LightLogoImageUrl
            // and LightColorLogoImageUrl.
            Assert.Equal(ImageHost + "s10003_ll_h3_aa.png", channels[0].ImageUrl);
            Assert.Equal(ImageHost + "s10003_lw_h3_aa.png", channels[0].LightLogoImageUrl);
            Assert.Equal(ImageHost + "s10003_ld_h3_aa.png", channels[0].LightColorLogoImageUrl);
            // The second channel has no light logo of its own and falls back to generic_tv_lg.png.
            Assert.Equal(ImageHost + "generic_tv_lg.png", channels[1].LightLogoImageUrl);
        }

        [Fact]
        public async Task GuideIsSortedWithBackdropsRatingsAndFlags()
        {
            // A fixed day that covers the data file's airings, so the result doesn't depend on the
            // clock.
            var start = new DateTimeOffset(2026, 12, 14, 0, 0, 0, TimeSpan.Zero);
            // DataVersion "1" selects the newer rules. Compare the next test, which leaves it
            // unset.
            var info = new ListingsProviderInfo { ListingsId = Lineup, Country = "USA", DataVersion = "1" };

            var programs = await Create().GetProgramsAsync(info, "10003", start, start.AddDays(1), CancellationToken.None);

            // The data file's airing at 07:00 has no program and is left out.
            Assert.Equal(new[] { "Little Bears", "Eyewitness News", "The Long Road" }, programs.Select(i => i.Name));

            var episode = programs[0];
            Assert.Equal(ImageHost + "p1_v_h8_aa.jpg", episode.ImageUrl);
            // Poster and backdrop come from different files, p1_v_h8 and p1_b_h9.
            Assert.Equal(ImageHost + "p1_b_h9_aa.jpg", episode.BackdropImageUrl);
            Assert.Equal("TV-PG", episode.OfficialRating);
            Assert.True(episode.IsKids);
            Assert.True(episode.IsSeries);
            Assert.Equal("1234567", episode.SeriesId);

            var news = programs[1];
            Assert.True(news.IsNews);
            // Under version "1" news is not a series, and its ShowId is its own Id.
            Assert.False(news.IsSeries);
            Assert.Equal(news.Id, news.ShowId);

            var movie = programs[2];
            Assert.True(movie.IsMovie);
            // Without a backdrop or rating in the data, both stay null rather than falling back to
            // another value.
            Assert.Null(movie.BackdropImageUrl);
            Assert.Null(movie.OfficialRating);
        }

        [Fact]
        public async Task GuideUnderDataVersionZeroUsesTheOlderSeriesRulesAndTheListingCountry()
        {
            var start = new DateTimeOffset(2026, 12, 14, 0, 0, 0, TimeSpan.Zero);
            // No DataVersion, and country GBR instead of USA.
            var info = new ListingsProviderInfo { ListingsId = Lineup, Country = "GBR" };

            var programs = await Create().GetProgramsAsync(info, "10003", start, start.AddDays(1), CancellationToken.None);

            // The rating follows the listing's country: U here where USA gave TV-PG.
            Assert.Equal("U", programs[0].OfficialRating);
            // The SeriesId keeps the full EP-prefixed id instead of the bare number 1234567.
            Assert.Equal("EP01234567", programs[0].SeriesId);
            // Under the older rules the news airing counts as a series.
            Assert.True(programs[1].IsSeries);
        }

        [Fact]
        public void TheSetupPageIsAmongThePluginPagesAndItsResourceOpens()
        {
            // Takes the text after the last '=' in SetupUrl.
            var name = Create().SetupUrl.Split('=').Last();

            var page = new Plugin().GetPages().Single(i => i.Name == name);

            using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream(page.EmbeddedResourcePath))
            {
                // GetManifestResourceStream returns null for a missing resource, so NotNull proves
                // that the page is embedded.
                Assert.NotNull(stream);
            }
        }

        [Fact]
        public async Task TheStandInSecurityManagerRefusesWithTheSubscriptionMessage()
        {
            // xUnit's ThrowsAsync<Exception> needs exactly Exception, so a subclass such as
            // ArgumentException would fail this test.
            var error = await Assert.ThrowsAsync<Exception>(() => Create(new SecurityManager()).GetLineups(new ListingsProviderInfo(), "US", "10001", CancellationToken.None));

            // Checks only that the message mentions the subscription, not its full wording.
            Assert.Contains("subscription", error.Message);
        }
    }
}
