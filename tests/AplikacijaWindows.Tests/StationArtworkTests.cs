/*
 * Checks with xUnit that StationArtwork turns country names, codes and group titles into lowercase
 * country codes, and builds logo URLs from a channel name and its group title.
 */
namespace AplikacijaWindows.Tests;

public class StationArtworkTests
{
    [Theory]
    [InlineData("hrvatska", "hr")]
    [InlineData("DE", "de")]
    [InlineData("DE: Sport", "de")]
    [InlineData("Ostalo", null)]
    [InlineData("three", null)]
    public void CountryCodeReadsNamesCodesAndGroupTitles(string name, string? code)
        => Assert.Equal(code, StationArtwork.CountryCode(name));

    [Fact]
    public void FindLogoDropsPrefixAndQualityTag()
    {
        // The expected URL drops the "HR:" prefix and the "HD" tag, leaving hrt-1 with the hr
        // suffix in the croatia folder.
        Assert.Equal("https://raw.githubusercontent.com/tv-logo/tv-logos/main/countries/croatia/hrt-1-hr.png",
            StationArtwork.FindLogo("HR: HRT 1 HD", "EX-YU | Hrvatska"));
        Assert.Equal("https://raw.githubusercontent.com/tv-logo/tv-logos/main/countries/united-kingdom/bbc-one-uk.png",
            StationArtwork.FindLogo("BBC One", "UK | General"));
    }

    /// <summary>
    /// A name that is only a quality tag, such as HD, is expected to give null.
    /// </summary>
    [Theory]
    [InlineData("BHT 1", "Bosna i Hercegovina")]
    [InlineData("RTS 1", "Ostalo")]
    [InlineData("HD", "Hrvatska")]
    public void FindLogoGivesNullWithoutFolderCountryOrName(string name, string country)
        => Assert.Null(StationArtwork.FindLogo(name, country));
}
