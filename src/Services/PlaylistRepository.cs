/*
 * Keeps the saved playlist entries as one list in playlists.json through JsonFileStore, each load
 * or save moving the whole list.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AplikacijaWindows.Models;

namespace AplikacijaWindows.Services;

public sealed class PlaylistRepository : JsonFileStore<PlaylistEntry>
{
    public PlaylistRepository() : base("playlists.json")
    {
    }

    public Task<List<PlaylistEntry>> LoadAsync() => ReadListAsync();

    public Task SaveAsync(IEnumerable<PlaylistEntry> playlists) => WriteListAsync(playlists);
}
