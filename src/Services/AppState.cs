/*
 * Persists the last UI selection (playlist, category, country, channel, search text and
 * favorites-first sort) as indented JSON in appstate.json under the roaming AppData folder.
 * LoadAsync falls back to defaults when the file is absent or holds JSON null, and SaveAsync
 * rewrites the whole file.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace AplikacijaWindows.Services;

public sealed class AppState
{
    public string? LastPlaylistId { get; set; }
    public string? LastCategoryType { get; set; }
    public string? LastCountry { get; set; }
    public string? LastChannelId { get; set; }
    public string SearchText { get; set; } = string.Empty;
    /// <summary>
    /// Initializer defaults also apply when the file is missing or this property is absent from it.
    /// </summary>
    public bool SortFavoritesFirst { get; set; } = true;
}

public sealed class AppStateStore
{
    private readonly string _filePath;
    private readonly System.Text.Json.JsonSerializerOptions _options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public AppStateStore()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AplikacijaWindows");
        Directory.CreateDirectory(folder);
        _filePath = Path.Combine(folder, "appstate.json");
    }

    public async Task<AppState> LoadAsync()
    {
        if (!File.Exists(_filePath)) return new AppState();
        await using var stream = File.OpenRead(_filePath);
        // Malformed JSON is not caught here, so the exception reaches the caller.
        return await System.Text.Json.JsonSerializer.DeserializeAsync<AppState>(stream, _options) ?? new AppState();
    }

    public async Task SaveAsync(AppState state)
    {
        await using var stream = File.Create(_filePath);
        await System.Text.Json.JsonSerializer.SerializeAsync(stream, state, _options);
    }
}
