using System.Net;
using System.Net.Sockets;
using AplikacijaWindows.Models;
using AplikacijaWindows.Services;
using Microsoft.AspNetCore.Builder;

namespace AplikacijaWindows.Tests;

/// <summary>
/// Starts the stand-in server from stubs/IptvServer on 127.0.0.1 with a free port.
/// </summary>
public sealed class StandInServer : IAsyncLifetime
{
    private WebApplication? app;
    public string Url { get; private set; } = "";

    public async Task InitializeAsync() => (app, Url) = await StartAsync();

    public static async Task<(WebApplication, string)> StartAsync(params string[] args)
    {
        // Port 0 lets the system choose a free port, so parallel runs and busy ports do not clash.
        var server = IptvServer.Build(["--urls", "http://127.0.0.1:0", .. args]);
        await server.StartAsync();
        // After StartAsync, Urls holds the bound address with its real port in place of 0.
        return (server, server.Urls.First());
    }

    public async Task DisposeAsync()
    {
        if (app is not null) await app.DisposeAsync();
    }
}

public class SourceLoaderTests(StandInServer server) : IClassFixture<StandInServer>
{
    /// <summary>
    /// A new id for each source keeps sessions and favourite keys from different tests apart.
    /// </summary>
    private PlaylistInfo Portal(string macs, string path = "/c/") => new()
    {
        Id = "remote:portal-" + Guid.NewGuid().ToString("N"),
        Name = "Portal",
        SourceType = "MAC",
        SourceUrl = server.Url + path,
        MacAddresses = macs
    };

    [Fact]
    public async Task M3uListLoadsNamesGroupsLogosCountriesAndTypes()
    {
        var source = new PlaylistInfo { Id = "local:balkan", Name = "Balkan", SourceUrl = server.Url + "/lists/balkan.m3u" };
        var channels = (await new SourceLoader().LoadAsync(source)).Channels;

        // Five entries in the list give five channels in file order; the /movie/ and /series/
        // paths produce the last two types.
        Assert.Equal(["HR: HRT 1 HD", "RTS 1", "BHT 1", "Ko to tamo peva (1980)", "Složna braća S01 E01"], channels.Select(c => c.Name));
        Assert.Equal(["tv", "tv", "tv", "movies", "series"], channels.Select(c => c.Type));
        var hrt = channels[0];
        Assert.Equal(("EX-YU | Hrvatska", "HR", server.Url + "/logos/hrt1.png"), (hrt.Group, hrt.Country, hrt.Logo));
        Assert.Equal((server.Url + "/live/hrt1.m3u8", "local:balkan", "Balkan"), (hrt.Url, hrt.PlaylistId, hrt.PlaylistName));
        // The comma inside the quoted group title does not end the attributes.
        Assert.Equal("Filmovi, domaći", channels[3].Group);
        // Headers after '|' stay on the address for the player.
        Assert.Equal(server.Url + "/live/rts1.m3u8|User-Agent=Mozilla/5.0&Referer=" + server.Url + "/", channels[1].Url);
        // Without a group the channel is grouped by its country, and without either under "Ostalo".
        Assert.Equal("BA", channels[2].DisplayGroup);
        Assert.Equal("Ostalo", new ChannelItem().DisplayGroup);
    }

    [Fact]
    public async Task PortalTriesMacsInOrderAndLoadsChannelsWithGenres()
    {
        var loader = new SourceLoader();
        // The first MAC is rejected and the second accepted, which shows the fallback; the ';' and
        // space separators are both handled by the split.
        var source = Portal("00:1A:79:00:00:99; 00:1A:79:00:00:02");
        var channels = (await loader.LoadAsync(source)).Channels;

        Assert.Equal(["Vijesti 24", "Sport Klub 1", "Arena Sport 2"], channels.Select(c => c.Name));
        Assert.Equal(["Informativni", "Sport", "Sport"], channels.Select(c => c.Group));
        Assert.All(channels, c => Assert.Equal(("tv", source.Id), (c.Type, c.PlaylistId)));
        // Url holds the portal's raw command, including its "ffmpeg " prefix, until
        // ResolveStreamAsync turns it into an address.
        Assert.Equal(("101", "ffmpeg http://localhost/ch/101", server.Url + "/logos/101.png"), (channels[0].Id, channels[0].Url, channels[0].Logo));

        var address = await loader.ResolveStreamAsync(channels[0]);
        // Resolving works because LoadAsync stored the session under source.Id in this same
        // loader.
        Assert.StartsWith(server.Url + "/play/101.ts?play_token=", address);
    }

    [Fact]
    public async Task PortalFilmsAndSeriesLoadAcrossPages()
    {
        var loader = new SourceLoader();
        // A .php address is the API itself; a fresh loader opens its session for the films.
        var source = Portal("00:1A:79:00:00:01", "/portal.php");
        var films = (await loader.LoadPortalAsync(source, "movies")).Channels;

        Assert.Equal(["501", "502", "503", "504", "505"], films.Select(f => f.Id));
        Assert.Equal(("movies", "Dokumentarni", server.Url + "/posters/503.jpg"), (films[2].Type, films[2].Group, films[2].Logo));
        var series = (await loader.LoadPortalAsync(source, "series")).Channels;
        Assert.Equal([("series", "Domaće serije"), ("series", "Domaće serije")], series.Select(s => (s.Type, s.Group)));
        // The series reuse the session opened for the films, and "ffmpeg " is stripped, so the
        // address begins with the server URL.
        Assert.StartsWith(server.Url + "/play/602.ts", await loader.ResolveStreamAsync(series[1]));
        // A command the portal never issued is refused.
        await Assert.ThrowsAsync<HttpRequestException>(() => loader.ResolveStreamAsync(new ChannelItem { PlaylistId = source.Id, Type = "movies", Url = "/media/999.mpg" }));
    }

    [Fact]
    public async Task PortalWithNoAcceptedMacThrows()
    {
        // Both MACs are rejected by get_profile, so the loop ends and OpenSessionAsync throws its
        // message, which names MAC.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new SourceLoader().LoadAsync(Portal("00:1A:79:00:00:98,00:1A:79:00:00:99")));
        Assert.Contains("MAC", error.Message);
    }

    [Fact]
    public async Task OtherItemsPlayTheirOwnAddress()
    {
        var item = new ChannelItem { PlaylistId = "local:balkan", Url = "http://iptv.invalid/live/1.m3u8|User-Agent=VLC" };
        // A local playlist never opened a portal session, so the address comes back with its '|'
        // headers intact.
        Assert.Equal(item.Url, await new SourceLoader().ResolveStreamAsync(item));
    }
}

public class RemoteApiClientTests(StandInServer server) : IClassFixture<StandInServer>
{
    [Fact]
    public async Task CatalogListsM3uListsAndMacPortals()
    {
        var lists = await new RemoteApiClient(server.Url + "/api").GetPlaylistsAsync();

        Assert.Equal([("M3U", "balkan"), ("M3U", "evropa"), ("MAC", "Demo MAC portal")], lists.Select(l => (l.SourceType, l.Name)));
        Assert.Equal(server.Url + "/lists/balkan.m3u", lists[0].SourceUrl);
        // The portal's MAC array arrives as one comma-joined string, the form OpenSessionAsync
        // splits.
        Assert.Equal((server.Url + "/c/", "00:1A:79:00:00:01,00:1A:79:00:00:02"), (lists[2].SourceUrl, lists[2].MacAddresses));
        Assert.All(lists, l => Assert.StartsWith("remote:", l.Id));
    }

    [Fact]
    public async Task CatalogFallsBackToListJson()
    {
        // A separate server answers only under /api/list.json, so the client must find the catalog
        // there; the three lists are the same two M3U files and one portal.
        var (app, url) = await StandInServer.StartAsync("--catalog", "list.json");
        await using var _ = app;
        Assert.Equal(3, (await new RemoteApiClient(url + "/api/").GetPlaylistsAsync()).Count);
    }

    [Fact]
    public async Task CatalogIsEmptyWhenNothingListens()
    {
        // A port taken and released again has nothing listening on it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Connecting to the closed port fails, and the client must give an empty list instead of
        // throwing.
        Assert.Empty(await new RemoteApiClient($"http://127.0.0.1:{port}/api/").GetPlaylistsAsync());
    }
}
