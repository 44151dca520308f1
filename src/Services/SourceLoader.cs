/*
 * Turns a playlist source into ChannelItem lists over one shared HttpClient. An M3U source is
 * fetched and parsed line by line. For a MAC portal, OpenSessionAsync first tries each MAC until
 * the portal accepts one, then stores that session in _sessions under the playlist id. LoadAsync
 * and LoadPortalAsync query the portal's JSON API through GetJsAsync and map category ids to
 * titles for PortalItem. ResolveStreamAsync depends on that stored session, so a portal item can
 * be resolved only after a load for the same playlist id on the same loader; otherwise its Url
 * comes back unchanged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AplikacijaWindows.Models;

namespace AplikacijaWindows.Services;

/// <summary>
/// Reads M3U lists and Stalker-style MAC portals into channels, and turns a portal's command into
/// a playable address.
/// </summary>
public sealed class SourceLoader
{
    private static readonly Regex Attribute = new("([\\w-]+)=\"([^\"]*)\"");
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Open portal sessions by playlist id; loads run on worker threads, so the map is concurrent.
    /// </summary>
    private readonly ConcurrentDictionary<string, PortalSession> _sessions = new();

    public SourceLoader()
    {
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = true,
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
            // The portal's mac cookie is set by hand on each request.
            UseCookies = false
        };
        // The 30-second timeout covers each request separately, and a request that runs over it
        // throws TaskCanceledException out of the load.
        _httpClient = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        _httpClient.DefaultRequestHeaders.Add("User-Agent", "AplikacijaWindowsIPTV/2.0");
    }

    /// <summary>
    /// During the handshake the Token is empty, so GetJsAsync sends no Authorization header.
    /// </summary>
    private sealed record PortalSession(string Api, string Mac, string Token);

    public async Task<PlaylistContent> LoadAsync(PlaylistInfo source)
    {
        // Only the exact text "MAC" selects the portal path; any other SourceType, including
        // "mac", is fetched as M3U.
        if (source.SourceType == "MAC")
        {
            // A fresh session on every load, so a refresh recovers from an expired token.
            var session = await OpenSessionAsync(source);
            // Maps genre id to title, so each channel's tv_genre_id can be turned into a group
            // name below.
            var genres = Titles(await GetJsAsync(session, "type=itv&action=get_genres"));
            var channels = await GetJsAsync(session, "type=itv&action=get_all_channels");
            return new PlaylistContent
            {
                Channels = channels.GetProperty("data").EnumerateArray()
                    .Select(c => PortalItem(c, source, "tv", genres, "tv_genre_id", "logo")).ToList()
            };
        }
        // GetStringAsync throws HttpRequestException on a non-success status, so a missing list
        // fails the load instead of giving an empty one.
        return new PlaylistContent { Channels = ParseM3u(await _httpClient.GetStringAsync(source.SourceUrl), source) };
    }

    /// <summary>
    /// Reuses any session opened by an earlier load of this playlist; "movies" maps to the portal's
    /// "vod" kind, and any other type maps to "series".
    /// </summary>
    public async Task<PlaylistContent> LoadPortalAsync(PlaylistInfo source, string type)
    {
        var session = _sessions.TryGetValue(source.Id, out var open) ? open : await OpenSessionAsync(source);
        var kind = type == "movies" ? "vod" : "series";
        var categories = Titles(await GetJsAsync(session, $"type={kind}&action=get_categories"));
        var items = new List<ChannelItem>();
        // Pages are numbered from 1. With 5 films and 2 items a page, pages 1 to 3 give 2, 2 and 1
        // items, and the loop stops when the count reaches 5 >= 5. When total_items is missing or
        // not a number, it stops after the first page.
        for (var page = 1; ; page++)
        {
            var js = await GetJsAsync(session, $"type={kind}&action=get_ordered_list&p={page}");
            var data = js.GetProperty("data");
            items.AddRange(data.EnumerateArray().Select(i => PortalItem(i, source, type, categories, "category_id", "screenshot_uri")));
            // An empty page ends the loop too, so a portal that overstates its total can't hang it.
            if (data.GetArrayLength() == 0 || !int.TryParse(Text(js, "total_items"), out var total) || items.Count >= total) break;
        }
        return new PlaylistContent { Channels = items };
    }

    public async Task<string> ResolveStreamAsync(ChannelItem item)
    {
        // Only portal playlists have a session; every other address plays as it is.
        if (!_sessions.TryGetValue(item.PlaylistId, out var session)) return item.Url;
        // Live channels use the "itv" kind and films and series use "vod"; the command is escaped
        // because it is placed raw into the query string.
        var js = await GetJsAsync(session, $"type={(item.Type == "tv" ? "itv" : "vod")}&action=create_link&cmd={Uri.EscapeDataString(item.Url)}");
        var url = Text(js, "cmd").Trim();
        foreach (var prefix in new[] { "ffmpeg ", "auto " })
            if (url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) url = url[prefix.Length..].Trim();
        return url;
    }

    /// <summary>
    /// An #EXTINF line opens a pending channel and the next line not starting with '#' completes
    /// it. An address with no #EXTINF before it is dropped, and a second #EXTINF before an address
    /// replaces the first. Trim also removes the '\r' left by CRLF endings.
    /// </summary>
    private static List<ChannelItem> ParseM3u(string text, PlaylistInfo source)
    {
        var channels = new List<ChannelItem>();
        ChannelItem? pending = null;
        foreach (var line in text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
        {
            if (line.StartsWith("#EXTINF", StringComparison.OrdinalIgnoreCase))
            {
                // The name follows the first comma outside quotes; attribute values may hold commas.
                var comma = 0;
                // For #EXTINF:-1 group-title="Filmovi, domaći",Ko to tamo peva, the quote flag
                // skips the comma inside the title and the loop stops at the comma after the
                // closing quote. With no comma outside quotes, the loop runs to the end and the
                // name is empty.
                for (var quoted = false; comma < line.Length && (quoted || line[comma] != ','); comma++)
                    if (line[comma] == '"') quoted = !quoted;
                var attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Attributes are read only from the text before the name; a key given twice keeps
                // its last value.
                foreach (Match match in Attribute.Matches(line[..comma])) attributes[match.Groups[1].Value] = match.Groups[2].Value;
                pending = new ChannelItem
                {
                    Name = comma < line.Length ? line[(comma + 1)..].Trim() : string.Empty,
                    Logo = attributes.GetValueOrDefault("tvg-logo", string.Empty),
                    Country = attributes.GetValueOrDefault("tvg-country", string.Empty),
                    Group = attributes.GetValueOrDefault("group-title", string.Empty)
                };
            }
            else if (!line.StartsWith('#') && pending is not null)
            {
                // The address keeps any "|User-Agent=…" part, which the player reads.
                var path = Uri.TryCreate(line.Split('|')[0], UriKind.Absolute, out var uri) ? uri.AbsolutePath : line;
                // The whole line, including any '|' headers, becomes the Id, so the favourite key
                // changes if the list changes those headers.
                pending.Id = line;
                pending.Url = line;
                // Only the path is checked, not the host or query: ".../movie/u/p/1.mkv" gives
                // "movies", ".../series/..." gives "series", and everything else, including an
                // address that is not absolute, gives "tv".
                pending.Type = path.Contains("/movie/", StringComparison.OrdinalIgnoreCase) ? "movies"
                    : path.Contains("/series/", StringComparison.OrdinalIgnoreCase) ? "series" : "tv";
                pending.PlaylistId = source.Id;
                pending.PlaylistName = source.Name;
                channels.Add(pending);
                pending = null;
            }
        }
        return channels;
    }

    /// <summary>
    /// Tries the playlist's MAC addresses in order and keeps the first session the portal accepts.
    /// </summary>
    private async Task<PortalSession> OpenSessionAsync(PlaylistInfo source)
    {
        var url = source.SourceUrl.Trim();
        var api = url.EndsWith(".php", StringComparison.OrdinalIgnoreCase) ? url
            : Regex.Replace(url, "/c/?$", string.Empty, RegexOptions.IgnoreCase).TrimEnd('/') + "/portal.php";
        foreach (var mac in source.MacAddresses.Split([',', ';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // A handshake that fails with an HTTP error throws from GetJsAsync, so any later MACs
            // are not tried; only a get_profile status other than "0" moves on to the next MAC.
            var handshake = await GetJsAsync(new PortalSession(api, mac, string.Empty), "type=stb&action=handshake");
            var session = new PortalSession(api, mac, Text(handshake, "token"));
            // The indexer assignment replaces any earlier session for this playlist id, which is
            // how a repeated LoadAsync picks up a new token.
            if (Text(await GetJsAsync(session, "type=stb&action=get_profile"), "status") == "0")
                return _sessions[source.Id] = session;
        }
        // Also reached when MacAddresses is empty or holds only separators.
        throw new InvalidOperationException("Portal nije prihvatio nijednu od unesenih MAC adresa.");
    }

    private async Task<JsonElement> GetJsAsync(PortalSession session, string query)
    {
        // The query is appended without escaping, so callers must escape any value they put into
        // it, as ResolveStreamAsync does with cmd.
        using var request = new HttpRequestMessage(HttpMethod.Get, session.Api + "?" + query);
        request.Headers.Add("Cookie", "mac=" + session.Mac);
        if (session.Token.Length > 0) request.Headers.Authorization = new("Bearer", session.Token);
        using var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
        // Clone copies the "js" element out of the document, which is disposed when the method
        // returns; without it, the returned element could not be read. A reply without "js" throws
        // KeyNotFoundException.
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        return document.RootElement.GetProperty("js").Clone();
    }

    private static Dictionary<string, string> Titles(JsonElement list)
    {
        var titles = new Dictionary<string, string>();
        // Expects "js" to be an array; if an id appears twice, the title listed last wins.
        foreach (var item in list.EnumerateArray()) titles[Text(item, "id")] = Text(item, "title");
        return titles;
    }

    /// <summary>
    /// An item whose category id is missing or unknown gets an empty Group, which DisplayGroup then
    /// replaces with the country or "Ostalo".
    /// </summary>
    private static ChannelItem PortalItem(JsonElement item, PlaylistInfo source, string type,
        Dictionary<string, string> groups, string groupField, string logoField) => new()
    {
        Id = Text(item, "id"),
        Name = Text(item, "name"),
        Group = groups.GetValueOrDefault(Text(item, groupField), string.Empty),
        Logo = Text(item, logoField),
        Type = type,
        Url = Text(item, "cmd"),
        PlaylistId = source.Id,
        PlaylistName = source.Name
    };

    /// <summary>
    /// Portals send ids and counts as strings or numbers; both read as text, a missing field as "".
    /// </summary>
    private static string Text(JsonElement item, string name)
        => item.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null ? value.ToString() : string.Empty;
}
