// Does the host's part: the media server that loads this plug-in can't run here. It creates the
// plug-in with the stand-in services and calls it as the host does when an administrator adds
// this provider and the guide refreshes.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Emby.Stubs;
using GracenoteApi;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Model.LiveTv;

namespace GarneVio.Example
{
    public static class Program
    {
        /// <summary>
        /// Exit code 0 means every step of Run completed. Any exception, including one from a
        /// missing argument, prints its message on one line and gives 1.
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            try
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                var port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();

                // Disposing closes the server's listener once Run ends or throws.
                using (new GracenoteApiServer(port))
                {
                    Environment.SetEnvironmentVariable("GRACENOTE_BASE_URL", "http://127.0.0.1:" + port + "/v1.1");
                    // args[0] is the country and args[1] the postal code.
                    await Run(args[0], args[1]);
                }

                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message.Replace(Environment.NewLine, " "));
                return 1;
            }
        }

        private static async Task Run(string country, string postalCode)
        {
            var cancellationToken = CancellationToken.None;
            var logger = new Logger();
            var plugin = new Plugin();
            // SecurityManager refuses every feature. The tests show GetLineups then throwing with
            // a message about the subscription, so with it a run ends at the lineups step and Main
            // prints that message and returns 1.
            var provider = new Gracenote(new LocalizationManager(), new HttpClient(logger), new JsonSerializer(), logger, new SecurityManager());

            Console.WriteLine("Provider: {0}, type {1}, setup {2}", provider.Name, provider.Type, provider.SetupUrl);

            // Single throws unless exactly one page name matches the text after "name=" at the end
            // of SetupUrl.
            var page = plugin.GetPages().Single(i => provider.SetupUrl.EndsWith("name=" + i.Name));
            // GetManifestResourceStream gives null for a resource that is not embedded, and
            // stream.Length then throws.
            using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream(page.EmbeddedResourcePath))
            {
                Console.WriteLine("Setup page of plug-in {0}: {1}, {2} ({3} bytes)", plugin.Name, page.Name, page.EmbeddedResourcePath, stream.Length);
            }

            Console.WriteLine("Countries: " + string.Join(", ", await provider.GetCountries(cancellationToken)));

            var lineups = await provider.GetLineups(new ListingsProviderInfo(), country, postalCode, cancellationToken);
            foreach (var lineup in lineups)
            {
                Console.WriteLine("Lineup: {0} {1}", lineup.Id, lineup.Name);
            }

            // Without an Id, Validate treats this as a newly added entry and sets DataVersion to
            // "1", as the tests check. lineups[0] throws when no lineup matched.
            var info = new ListingsProviderInfo { Country = country, ListingsId = lineups[0].Id };
            await provider.Validate(info, false, true);
            Console.WriteLine("Validated {0}, data version {1}", info.ListingsId, info.DataVersion);

            var channels = await provider.GetChannels(info, cancellationToken);
            foreach (var channel in channels)
            {
                Console.WriteLine("Channel: {0} {1} {2} {3}", channel.Number, channel.Name, channel.Id, channel.ImageUrl);
            }

            var now = DateTimeOffset.UtcNow;
            // Asks for one day of programs on the first channel, starting now.
            var programs = await provider.GetProgramsAsync(info, channels[0].Id, now, now.AddDays(1), cancellationToken);
            foreach (var program in programs)
            {
                Console.WriteLine("{0:u} {1} {2} {3}", program.StartDate, program.Name, program.EpisodeTitle, program.OfficialRating);
            }
        }
    }
}
