// A small working replacement for Gracenote's data API v1.1 on 127.0.0.1, which answers from a
// data file (by default data.json beside it), filtering by the request.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace GracenoteApi
{
    public class GracenoteApiServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly JsonNode _data;

        public GracenoteApiServer(int port, string dataPath = null)
        {
            _data = JsonNode.Parse(File.ReadAllText(dataPath ?? Path.Combine(AppContext.BaseDirectory, "data.json")));
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            Task.Run(Listen);
        }

        public static void Main(string[] args)
        {
            using (new GracenoteApiServer(int.Parse(args[0]), args.Length > 1 ? args[1] : null))
            {
                Console.WriteLine("Gracenote data API stand-in on http://127.0.0.1:" + args[0] + "/v1.1; Enter stops it.");
                Console.ReadLine();
            }
        }

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                // Accepts requests that carry no api_key query parameter, which Gracenote's data
                // API requires on every call.
                var answer = Answer(context.Request.Url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries), context.Request.QueryString);
                context.Response.StatusCode = answer == null ? 404 : 200;
                var body = Encoding.UTF8.GetBytes(answer?.ToJsonString() ?? "{}");
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }

        private JsonNode Answer(string[] path, System.Collections.Specialized.NameValueCollection query)
        {
            var lineups = _data["lineups"].AsArray();

            // GET /v1.1/lineups?country=&postalCode=
            if (path is ["v1.1", "lineups"])
            {
                return new JsonArray(lineups
                    .Where(i => Is(i["country"], query["country"]) && i["postalCodes"].AsArray().Any(code => Is(code, query["postalCode"])))
                    .Select(i => new JsonObject
                    {
                        ["lineupId"] = i["lineupId"].DeepClone(),
                        ["name"] = i["name"].DeepClone(),
                        ["type"] = i["type"].DeepClone(),
                        ["location"] = i["location"].DeepClone()
                    })
                    .ToArray());
            }

            // GET /v1.1/lineups/{lineupId}/channels
            if (path is ["v1.1", "lineups", var lineupId, "channels"])
            {
                return lineups.FirstOrDefault(i => Is(i["lineupId"], lineupId))?["channels"].DeepClone();
            }

            // GET /v1.1/stations/{stationId}/airings?lineupId=&startDateTime=&endDateTime=&imageAspectTV=&imageText=
            if (path is ["v1.1", "stations", var stationId, "airings"])
            {
                var start = DateTimeOffset.Parse(query["startDateTime"]);
                var end = DateTimeOffset.Parse(query["endDateTime"]);

                return new JsonArray(_data["airings"].AsArray()
                    .Where(i => Is(i["stationId"], stationId))
                    .Where(i => DateTimeOffset.Parse((string)i["startTime"]) is var time && time >= start && time < end)
                    .Select(i => ToAiring(i, query["imageAspectTV"], query["imageText"]))
                    .ToArray());
            }

            return null;
        }

        private static JsonNode ToAiring(JsonNode airing, string aspect, string text)
        {
            var result = airing.DeepClone();
            if (result["program"] is not JsonObject program)
            {
                return result;
            }

            var image = program["images"].AsArray()
                .FirstOrDefault(i => Is(i["aspect"], aspect) && Is(i["text"], text == "true" ? "yes" : "no"));

            program.Remove("images");
            program["preferredImage"] = image?.DeepClone();

            return result;
        }

        private static bool Is(JsonNode node, string value)
        {
            return string.Equals((string)node, value, StringComparison.OrdinalIgnoreCase);
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
