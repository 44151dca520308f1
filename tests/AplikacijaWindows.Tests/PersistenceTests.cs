/*
 * Round-trips the user's lists and favourites through their JSON files and checks that a corrupt
 * lists file loads as nothing instead of throwing. The constructor sets CYBERIA_DATA_DIR before
 * any store is created, so PlaylistRepository and FavoritesStore read and write inside the test's
 * own folder.
 */
using AplikacijaWindows.Models;
using AplikacijaWindows.Services;

namespace AplikacijaWindows.Tests;

/// <summary>
/// Each test points the data folder at a new temporary folder; tests in one class run one at a
/// time, and no other class touches the folder.
/// </summary>
public class PersistenceTests
{
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so each test gets a fresh folder
    /// name.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "aplikacija-tests-" + Guid.NewGuid().ToString("N"));

    public PersistenceTests() => Environment.SetEnvironmentVariable("CYBERIA_DATA_DIR", folder);

    [Fact]
    public async Task OwnListsSaveAndLoadAgain()
    {
        var entry = new PlaylistEntry { Name = "Moja lista", SourceUrl = "http://iptv.invalid/c/", SourceType = "MAC", MacAddresses = "00:1A:79:00:00:01" };
        await new PlaylistRepository().SaveAsync([entry]);

        // A second repository instance reads back what the first one wrote, so the round trip goes
        // through the file, and the stored Id must survive it.
        var loaded = Assert.Single(await new PlaylistRepository().LoadAsync());
        Assert.Equal(entry.Id, loaded.Id);
        Assert.Equal(("Moja lista", "MAC", "00:1A:79:00:00:01"), (loaded.Name, loaded.SourceType, loaded.MacAddresses));
    }

    [Fact]
    public async Task FavouritesSaveAndLoadAgain()
    {
        var channel = new ChannelItem { Id = "http://iptv.invalid/1.m3u8", Name = "HRT 1", Group = "Hrvatska", PlaylistId = "local:a", PlaylistName = "Moja lista" };
        await new FavoritesStore().SaveAsync([FavoritesStore.FromChannel(channel)]);

        var loaded = Assert.Single(await new FavoritesStore().LoadAsync());
        // The stored key has the same PlaylistId|Id form as ChannelItem.FavoriteKey.
        Assert.Equal("local:a|http://iptv.invalid/1.m3u8", loaded.Key);
        Assert.Equal(("HRT 1", "Hrvatska", "Moja lista"), (loaded.Name, loaded.Group, loaded.PlaylistName));
    }

    [Fact]
    public async Task MalformedFileLoadsAsEmptyList()
    {
        // The folder is created by hand because this test writes the file before any store has
        // run.
        Directory.CreateDirectory(folder);
        await File.WriteAllTextAsync(Path.Combine(folder, "playlists.json"), "{ nije json");
        Assert.Empty(await new PlaylistRepository().LoadAsync());
    }
}
