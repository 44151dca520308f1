/*
 * Gates adult channels behind an optional numeric PIN kept as a salted PBKDF2-SHA256 hash in
 * PlayerSettings. SetPin and Clear edit that settings object directly, Verify checks a PIN against
 * it with a failure counter and lockout held only in memory, and IsAdult flags channels by
 * keyword.
 */
using System;
using System.Security.Cryptography;
using AplikacijaWindows.Models;
using System.Linq;

namespace AplikacijaWindows.Services;

public sealed class ParentalControl
{
    private readonly PlayerSettings _settings;
    private int _failures;
    private DateTime _lockedUntil;

    public ParentalControl(PlayerSettings settings) => _settings = settings;
    public bool Enabled => !string.IsNullOrEmpty(_settings.PinHash);

    public static bool IsAdult(ChannelItem channel)
    {
        // Matching is by substring of the lowercased combined text, so a term inside a longer word
        // also counts.
        var text = $"{channel.Name} {channel.Group} {channel.Country} {channel.Type}".ToLowerInvariant();
        return new[] { "xxx", "18+", "+18", "adult", "porn", "sex", "erotic", "erotika", "erotski", "blue movie",
            "playboy", "hot", "private", "redlight", "penthouse", "hustler", "brazzers" }.Any(text.Contains);
    }

    public bool Verify(string pin)
    {
        // While locked out, or with no PIN set, this returns false without counting a failure.
        if (DateTime.UtcNow < _lockedUntil || !Enabled) return false;
        try
        {
            // Salt, iteration count, algorithm and length must match SetPin or stored PINs stop
            // verifying; invalid Base64 in the settings returns false.
            var input = Rfc2898DeriveBytes.Pbkdf2(pin, Convert.FromBase64String(_settings.PinSalt), 100_000, HashAlgorithmName.SHA256, 32);
            var ok = CryptographicOperations.FixedTimeEquals(input, Convert.FromBase64String(_settings.PinHash));
            // The fifth consecutive failure starts a 30-second lockout and resets the count to
            // zero.
            if (ok) _failures = 0; else if (++_failures >= 5) { _lockedUntil = DateTime.UtcNow.AddSeconds(30); _failures = 0; }
            return ok;
        }
        catch (FormatException) { return false; }
    }

    public void SetPin(string pin)
    {
        // Only 4 to 12 ASCII digits pass; "123" or "12a4" throws.
        if (pin.Length is < 4 or > 12 || !pin.All(c => c is >= '0' and <= '9')) throw new ArgumentException("PIN mora imati 4–12 cifara.");
        var salt = RandomNumberGenerator.GetBytes(16);
        _settings.PinSalt = Convert.ToBase64String(salt);
        _settings.PinHash = Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(pin, salt, 100_000, HashAlgorithmName.SHA256, 32));
    }

    public void Clear()
    {
        _settings.PinHash = "";
        _settings.PinSalt = "";
    }
}
