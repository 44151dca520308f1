// Stand-in for the servers the app reads from and that can't be had here: the playlist catalog
// (/api/liste.json), the hosts of its M3U lists (/lists/{file}) and a Stalker-style MAC portal
// (/portal.php). Everything comes from the data folder beside this file, with "{host}" replaced
// by the address the request came to. It streams no video.
//   dotnet run --project stubs/IptvServer -- --urls http://127.0.0.1:5080
// With --catalog list.json the catalog answers only under that older name.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

IptvServer.Build(args).Run();

public static class IptvServer
{
    private const int PageSize = 2;

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var data = Path.Combine(AppContext.BaseDirectory, "data");
        // Token → the MAC that get_profile accepted for it, or null until one is accepted.
        var tokens = new ConcurrentDictionary<string, string?>();

        string Host(HttpRequest request) => $"{request.Scheme}://{request.Host}";
        string Read(string file, HttpRequest request) => File.ReadAllText(Path.Combine(data, file)).Replace("{host}", Host(request));

        app.MapGet("/api/" + (app.Configuration["catalog"] ?? "liste.json"), (HttpRequest request) =>
        {
            var portal = JsonNode.Parse(Read("portal.json", request))!;
            return Results.Json(new
            {
                m3u_lists = Directory.GetFiles(data, "*.m3u").Order().Select(file => new
                {
                    name = Path.GetFileNameWithoutExtension(file),
                    url = $"{Host(request)}/lists/{Path.GetFileName(file)}"
                }),
                mac_portals = new[] { new { name = (string?)portal["name"], portal = Host(request) + "/c/", macs = portal["macs"] } }
            });
        });

        app.MapGet("/lists/{file}", (string file, HttpRequest request) =>
            file.EndsWith(".m3u") && File.Exists(Path.Combine(data, Path.GetFileName(file)))
                ? Results.Text(Read(Path.GetFileName(file), request), "audio/x-mpegurl")
                : Results.NotFound());

        app.MapGet("/portal.php", (HttpRequest request) =>
        {
            var query = request.Query;
            string type = query["type"].ToString(), action = query["action"].ToString();
            if (action == "handshake")
            {
                var issued = Guid.NewGuid().ToString("N");
                tokens[issued] = null;
                return Js(new { token = issued });
            }
            var authorization = request.Headers.Authorization.ToString();
            var token = authorization.StartsWith("Bearer ") ? authorization["Bearer ".Length..] : "";
            if (!tokens.TryGetValue(token, out var mac)) return Results.Unauthorized();
            var portal = JsonNode.Parse(Read("portal.json", request))!;
            if (action == "get_profile")
            {
                var cookie = request.Cookies["mac"] ?? "";
                var accepted = portal["macs"]!.AsArray().Any(m => string.Equals((string?)m, cookie, StringComparison.OrdinalIgnoreCase));
                if (accepted) tokens[token] = cookie;
                return Js(new { status = accepted ? 0 : 1 });
            }
            if (mac is null) return Results.StatusCode(StatusCodes.Status403Forbidden);
            switch (action)
            {
                case "get_genres" when type == "itv":
                    return Js(portal["genres"]);
                case "get_all_channels" when type == "itv":
                    return Js(new { total_items = portal["channels"]!.AsArray().Count, data = portal["channels"] });
                case "get_categories" when type is "vod" or "series":
                    return Js(portal[type]!["categories"]);
                case "get_ordered_list" when type is "vod" or "series":
                    var items = portal[type]!["items"]!.AsArray();
                    var page = int.TryParse(query["p"], out var p) && p > 0 ? p : 1;
                    return Js(new
                    {
                        total_items = items.Count,
                        data = items.Skip((page - 1) * PageSize).Take(PageSize)
                    });
                // The cmd must equal one stored in portal.json exactly, and the answer points to a
                // /play/ address for which this file maps no route, whereas a real portal's
                // create_link leads to a playable stream.
                case "create_link":
                    var cmd = query["cmd"].ToString();
                    var item = portal["channels"]!.AsArray().Concat(portal["vod"]!["items"]!.AsArray()).Concat(portal["series"]!["items"]!.AsArray())
                        .FirstOrDefault(i => (string?)i!["cmd"] == cmd);
                    return item is null
                        ? Results.NotFound()
                        : Js(new { cmd = $"ffmpeg {Host(request)}/play/{item["id"]}.ts?play_token={Guid.NewGuid():N}" });
                default:
                    return Results.BadRequest();
            }
        });
        return app;
    }

    private static IResult Js(object? value) => Results.Json(new { js = value });
}
