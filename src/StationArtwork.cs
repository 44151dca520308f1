using System.Linq;
using System.Text.RegularExpressions;

namespace AplikacijaWindows;

// Šifre zemalja za zastavice i zamjenski logotipi kanala iz javne zbirke tv-logos.
// Bez WPF-a, pa se prevodi i u testni projekt.
public static class StationArtwork
{
    /// <summary>
    /// ISO code, the tv-logos folder and file suffix (null where the collection has no folder),
    /// and the English, native and Bosnian/Croatian/Serbian names.
    /// </summary>
    private static readonly (string Code, string? Folder, string? Suffix, string[] Names)[] Countries =
    [
        ("ba", null, null, ["bosnia and herzegovina", "bosnia", "bosna i hercegovina", "bosna", "bih", "босна и херцеговина"]),
        ("hr", "croatia", "hr", ["croatia", "hrvatska", "хрватска"]),
        ("rs", "serbia", "rs", ["serbia", "srbija", "србија"]),
        ("me", null, null, ["montenegro", "crna gora", "црна гора"]),
        ("mk", null, null, ["north macedonia", "macedonia", "sjeverna makedonija", "makedonija", "македонија"]),
        ("si", "slovenia", "si", ["slovenia", "slovenija"]),
        ("al", null, null, ["albania", "shqipëria", "shqiperia", "albanija"]),
        ("hu", "hungary", "hu", ["hungary", "magyarország", "magyarorszag", "mađarska", "madjarska"]),
        ("ro", "romania", "ro", ["romania", "românia", "rumunija", "rumunjska"]),
        ("bg", "bulgaria", "bg", ["bulgaria", "българия", "bugarska"]),
        ("gr", "greece", "gr", ["greece", "ελλάδα", "grčka", "grcka"]),
        ("de", "germany", "de", ["germany", "deutschland", "njemačka", "njemacka", "nemačka", "nemacka"]),
        ("fr", "france", "fr", ["france", "francuska"]),
        ("it", "italy", "it", ["italy", "italia", "italija"]),
        ("nl", "netherlands", "nl", ["netherlands", "nederland", "holandija", "nizozemska"]),
        ("at", "austria", "at", ["austria", "österreich", "osterreich", "austrija"]),
        ("pl", "poland", "pl", ["poland", "polska", "poljska"]),
        ("ua", "ukraine", "ua", ["ukraine", "україна", "ukrajina"]),
        ("gb", "united-kingdom", "uk", ["united kingdom", "great britain", "uk", "velika britanija", "engleska"]),
        ("us", "united-states", "us", ["united states", "usa", "amerika", "sad"]),
        ("es", "spain", "es", ["spain", "españa", "espana", "španija", "spanija", "španjolska"]),
        ("tr", "turkey", "tr", ["turkey", "türkiye", "turkiye", "turska"]),
        ("ch", "switzerland", "ch", ["switzerland", "schweiz", "suisse", "švicarska", "švajcarska"])
    ];

    /// <summary>
    /// A code or name counts only as whole words, so "hr" matches "HR: Sport" but not "three".
    /// </summary>
    private static readonly Regex[] Patterns = Countries
        .Select(c => new Regex(@"(?<!\p{L})(" + string.Join("|", c.Names.Prepend(c.Code).Select(Regex.Escape)) + @")(?!\p{L})"))
        .ToArray();

    public static string? CountryCode(string name)
    {
        var text = name.Trim().ToLowerInvariant();
        var index = text.Length == 0 ? -1 : Array.FindIndex(Patterns, p => p.IsMatch(text));
        return index < 0 ? null : Countries[index].Code;
    }

    /// <summary>
    /// "HR: HRT 1 HD" in Croatia gives …/countries/croatia/hrt-1-hr.png.
    /// </summary>
    public static string? FindLogo(string name, string country)
    {
        var code = CountryCode(country);
        var entry = Countries.FirstOrDefault(c => c.Code == code);
        if (entry.Folder is null) return null;
        var slug = Regex.Replace(name.ToLowerInvariant(), @"^\s*\p{L}{2}\s*[:|]", string.Empty);
        slug = Regex.Replace(slug, @"(?<![a-z0-9])(hd|fhd|uhd|4k|sd)(?![a-z0-9])", string.Empty);
        slug = Regex.Replace(slug, "[^a-z0-9]+", "-").Trim('-');
        return slug.Length == 0 ? null
            : $"https://raw.githubusercontent.com/tv-logo/tv-logos/main/countries/{entry.Folder}/{slug}-{entry.Suffix}.png";
    }
}
