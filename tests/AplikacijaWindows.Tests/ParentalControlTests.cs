/*
 * Exercises ParentalControl against a fresh PlayerSettings: setting a PIN switches the control on
 * and only that PIN verifies, repeated wrong PINs lock it, malformed PINs are refused, and IsAdult
 * sorts channels by their group.
 */
using AplikacijaWindows.Models;
using AplikacijaWindows.Services;

namespace AplikacijaWindows.Tests;

public class ParentalControlTests
{
    [Fact]
    public void SetPinThenVerifyAcceptsOnlyThatPin()
    {
        var parental = new ParentalControl(new PlayerSettings());
        Assert.False(parental.Enabled);
        parental.SetPin("4711");
        Assert.True(parental.Enabled);
        Assert.False(parental.Verify("1234"));
        Assert.True(parental.Verify("4711"));
    }

    [Fact]
    public void FiveWrongPinsLockOutEvenTheRightOne()
    {
        var parental = new ParentalControl(new PlayerSettings());
        parental.SetPin("4711");
        // Five failures in a row are enough for the sixth attempt to fail even with the correct
        // PIN.
        for (var i = 0; i < 5; i++) Assert.False(parental.Verify("0000"));
        Assert.False(parental.Verify("4711"));
    }

    [Theory]
    [InlineData("123")]
    [InlineData("12a4")]
    public void SetPinRefusesShortOrNonDigitPins(string pin)
    {
        var settings = new PlayerSettings();
        Assert.Throws<ArgumentException>(() => new ParentalControl(settings).SetPin(pin));
        // A refused PIN leaves the stored hash empty, so the check runs before anything is written
        // to the settings.
        Assert.Equal("", settings.PinHash);
    }

    [Fact]
    public void IsAdultFlagsAdultGroupsOnly()
    {
        Assert.True(ParentalControl.IsAdult(new ChannelItem { Name = "Kanal 1", Group = "XXX 18+" }));
        Assert.False(ParentalControl.IsAdult(new ChannelItem { Name = "RTS 1", Group = "EX-YU | Srbija", Country = "RS" }));
    }
}
