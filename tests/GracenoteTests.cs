using System;
using System.Threading;
using System.Threading.Tasks;
using Emby.Stubs;
using MediaBrowser.Model.LiveTv;
using Xunit;

namespace GarneVio.Tests
{
    public class GracenoteTests
    {
        private static Gracenote Create()
        {
            var logger = new Logger();
            return new Gracenote(new LocalizationManager(), new HttpClient(logger), new JsonSerializer(), logger, new SecurityManager());
        }

        [Fact]
        public async Task OffersTheLineupCountries()
        {
            Assert.Equal(new[] { "USA", "GBR", "CAN" }, await Create().GetCountries(CancellationToken.None));
        }

        [Fact]
        public async Task ValidateRequiresCountryAndListingsAndStampsOnlyNewEntries()
        {
            var gracenote = Create();

            await Assert.ThrowsAsync<ArgumentException>(() => gracenote.Validate(new ListingsProviderInfo { ListingsId = "L" }, false, true));
            await Assert.ThrowsAsync<ArgumentException>(() => gracenote.Validate(new ListingsProviderInfo { Country = "USA" }, false, true));

            var added = new ListingsProviderInfo { Country = "USA", ListingsId = "L" };
            await gracenote.Validate(added, false, true);
            Assert.Equal("1", added.DataVersion);

            var existing = new ListingsProviderInfo { Id = "1", Country = "USA", ListingsId = "L" };
            await gracenote.Validate(existing, false, true);
            Assert.Null(existing.DataVersion);
        }
    }
}
