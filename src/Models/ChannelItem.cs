/*
 * Data shapes for channels and favourites. ChannelItem is one playable entry read from a list, and
 * its DisplayGroup and FavoriteKey are worked out from its other fields and left out of JSON.
 * CategoryItem notifies bound views when its Count changes. TvCountryGroup bundles channels under
 * one country, and FavoriteRecord is the stored form of a favourite.
 */
using System.Text.Json.Serialization;
using AplikacijaWindows.ViewModels;

namespace AplikacijaWindows.Models;

public sealed class ChannelItem
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Group { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public string Logo { get; set; } = string.Empty;
    /// <summary>
    /// "tv", "movies" or "series".
    /// </summary>
    public string Type { get; set; } = "tv";
    /// <summary>
    /// The stream address, or for a MAC portal the portal's command for it.
    /// </summary>
    public string Url { get; set; } = string.Empty;
    public string PlaylistId { get; set; } = string.Empty;
    public string PlaylistName { get; set; } = string.Empty;
    public bool IsFavorite { get; set; }

    [JsonIgnore]
    public string DisplayGroup => !string.IsNullOrWhiteSpace(Group) ? Group.Trim()
        : !string.IsNullOrWhiteSpace(Country) ? Country : "Ostalo";

    [JsonIgnore]
    public string FavoriteKey => PlaylistId + "|" + Id;
}

/// <summary>
/// Count changes on items already shown, so it raises PropertyChanged.
/// </summary>
public sealed class CategoryItem : ViewModelBase
{
    private int count;
    public string Type { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public int Count { get => count; set => SetProperty(ref count, value); }
}

public sealed class TvCountryGroup
{
    public string Country { get; set; } = string.Empty;
    public List<ChannelItem> Channels { get; set; } = [];
}

public sealed class FavoriteRecord
{
    public string Key { get; set; } = string.Empty;
    public string PlaylistId { get; set; } = string.Empty;
    public string PlaylistName { get; set; } = string.Empty;
    public string ChannelId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Group { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public string Logo { get; set; } = string.Empty;
    public DateTime AddedAtUtc { get; set; }
}
