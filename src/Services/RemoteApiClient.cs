/*
 * Fetches a remote playlist catalogue and turns it into PlaylistInfo items. GetPlaylistsAsync
 * requests each catalogue endpoint in turn until one yields a document, then maps its M3U lists
 * and MAC portals into one list with M3U entries first; GetAsync performs the HTTP call and
 * deserialization. If every endpoint fails, an empty list is returned rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using AplikacijaWindows.Models;

namespace AplikacijaWindows.Services;

public sealed class RemoteApiClient
{
    public const string DefaultBaseUrl = "https://playlist-api.example/api/";
    private readonly HttpClient _httpClient;
    private readonly System.Text.Json.JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public RemoteApiClient(string? baseUrl = null)
    {
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = true,
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
        };

        _httpClient = new HttpClient(handler)
        {
            BaseAddress = new Uri((baseUrl ?? DefaultBaseUrl).TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(8)
        };
        _httpClient.DefaultRequestHeaders.Add("User-Agent", "AplikacijaWindowsIPTV/2.0");
    }

    public async Task<IReadOnlyList<PlaylistInfo>> GetPlaylistsAsync()
    {
        PlaylistRoot? root = null;
        foreach (var endpoint in new[] { "liste.json", "list.json" })
        {
            var retryCount = 0;
            // With a limit of 1 each endpoint is requested once; an exception or a null document
            // moves on to the next endpoint.
            while (retryCount < 1)
            {
                try
                {
                    root = await GetAsync<PlaylistRoot>(endpoint);
                    if (root is not null) break;
                    retryCount++;
                }
                catch (Exception)
                {
                    if (++retryCount < 1) await Task.Delay((int)(Math.Pow(2, retryCount - 1) * 1000));
                }
            }
            if (root is not null) break;
        }
        if (root is null)
        {
            return Array.Empty<PlaylistInfo>();
        }

        var playlists = root.M3uLists.Select((list, index) => new PlaylistInfo
        {
            Id = "remote:" + LocalData.Key(list.Url ?? list.Name ?? index.ToString()),
            Name = list.Name ?? $"Lista {index + 1}",
            Description = list.Url ?? string.Empty,
            SourceUrl = list.Url ?? string.Empty,
            SourceType = "M3U"
        }).ToList();

        // Unnamed portals are numbered after the M3U lists: with three lists the first unnamed
        // portal is Portal 4.
        var offset = playlists.Count;
        playlists.AddRange(root.MacPortals.Select((portal, index) => new PlaylistInfo
        {
            Id = "remote:" + LocalData.Key(portal.Url + string.Join(",", portal.Macs)),
            Name = portal.Name ?? $"Portal {offset + index + 1}",
            Description = portal.Macs.Count > 0 ? $"MAC portal ({portal.Macs.Count} MAC adresa)" : "MAC portal",
            SourceUrl = portal.Url ?? string.Empty,
            SourceType = "MAC",
            MacAddresses = string.Join(",", portal.Macs)
        }));
        return playlists;
    }

    private async Task<T?> GetAsync<T>(string relativeUrl)
    {
        using var response = await _httpClient.GetAsync(relativeUrl);
        // A non-success response throws with status code and body; the caller catches this and
        // tries the next endpoint.
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            throw new HttpRequestException($"API {relativeUrl} failed with {(int)response.StatusCode}: {body}");
        }
        await using var stream = await response.Content.ReadAsStreamAsync();
        return await System.Text.Json.JsonSerializer.DeserializeAsync<T>(stream, _jsonOptions);
    }

    private sealed class PlaylistRoot
    {
        /// <summary>
        /// JSON keys here are snake_case; a key missing from the document leaves its list empty.
        /// </summary>
        [JsonPropertyName("m3u_lists")]
        public List<PlaylistSource> M3uLists { get; set; } = new();

        [JsonPropertyName("mac_portals")]
        public List<MacPortalSource> MacPortals { get; set; } = new();
    }

    private sealed class PlaylistSource
    {
        public string? Name { get; set; }
        public string? Url { get; set; }
    }

    private sealed class MacPortalSource
    {
        public string? Name { get; set; }

        /// <summary>
        /// Read from the portal key; Name and Macs match case-insensitively through the client's
        /// options.
        /// </summary>
        [JsonPropertyName("portal")]
        public string? Url { get; set; }

        public List<string> Macs { get; set; } = new();
    }
}
