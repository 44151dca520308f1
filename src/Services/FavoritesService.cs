/*
 * Two stores over the same favorites.json name: FavoritesService reads and writes bare string
 * keys, while FavoritesStore keeps full FavoriteRecord entries built from channels. Both hand file
 * access to JsonFileStore.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AplikacijaWindows.Models;

namespace AplikacijaWindows.Services;

public sealed class FavoritesService : JsonFileStore<string>
{
    public FavoritesService() : base("favorites.json")
    {
    }

    public async Task<HashSet<string>> LoadAsync()
    {
        var values = await ReadListAsync();
        // The default comparer is ordinal and case-sensitive, so repeated keys collapse but keys
        // differing only in case both stay.
        var set = new HashSet<string>();
        foreach (var value in values) set.Add(value);
        return set;
    }

    public Task SaveAsync(IEnumerable<string> favorites) => WriteListAsync(favorites);
}

public sealed class FavoritesStore : JsonFileStore<FavoriteRecord>
{
    public FavoritesStore() : base("favorites.json")
    {
    }

    public Task<List<FavoriteRecord>> LoadAsync() => ReadListAsync();
    public Task SaveAsync(IEnumerable<FavoriteRecord> favorites) => WriteListAsync(favorites);

    /// <summary>
    /// AddedAtUtc is stamped at the moment of the call, not taken from the channel.
    /// </summary>
    public static FavoriteRecord FromChannel(ChannelItem channel) => new()
    {
        Key = channel.FavoriteKey,
        PlaylistId = channel.PlaylistId,
        PlaylistName = channel.PlaylistName,
        ChannelId = channel.Id,
        Name = channel.Name,
        Group = channel.Group,
        Type = channel.Type,
        Country = channel.Country,
        Logo = channel.Logo,
        AddedAtUtc = DateTime.UtcNow
    };
}
