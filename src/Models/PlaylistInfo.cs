namespace AplikacijaWindows.Models;

/// <summary>
/// A list as the window shows it: from the catalog ("remote:" ids) or one of the user's own
/// ("local:" ids).
/// </summary>
public sealed class PlaylistInfo
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string SourceUrl { get; set; } = string.Empty;
    /// <summary>
    /// "M3U" or "MAC".
    /// </summary>
    public string SourceType { get; set; } = "M3U";
    public string MacAddresses { get; set; } = string.Empty;
    public bool IsLocal => Id.StartsWith("local:", StringComparison.Ordinal);
}

/// <summary>
/// One of the user's own lists as stored in playlists.json; the id is fixed when the entry is made.
/// </summary>
public sealed class PlaylistEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public string SourceUrl { get; set; } = string.Empty;
    public string SourceType { get; set; } = "M3U";
    public string MacAddresses { get; set; } = string.Empty;
}

public sealed class PlaylistContent
{
    public List<ChannelItem> Channels { get; set; } = [];
}
