namespace AplikacijaWindows.Models;

/// <summary>
/// Stored as player-settings.json; the PIN is kept only as a PBKDF2 hash with its salt.
/// </summary>
public sealed class PlayerSettings
{
    public int Volume { get; set; } = 80;
    public bool HardwareDecoding { get; set; }
    public int BufferMs { get; set; } = 800;
    public string VideoProfile { get; set; } = "Normal";
    public bool CompactPlayer { get; set; }
    public string PinHash { get; set; } = string.Empty;
    public string PinSalt { get; set; } = string.Empty;
}
