/*
 * Reads and writes named JSON files in one data folder, serialising every access through a single
 * process-wide semaphore. Writes go to a temporary file that is then moved over the target, and
 * reads turn missing, unreadable or malformed files into the default value.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AplikacijaWindows.Services;

public static class LocalData
{
    /// <summary>
    /// One permit shared by all names, so a read of one file waits for a write of any other.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// CYBERIA_DATA_DIR, when set, replaces the roaming AppData folder.
    /// </summary>
    public static string Folder => Environment.GetEnvironmentVariable("CYBERIA_DATA_DIR")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AplikacijaWindows");

    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 text, always 64 characters; equal inputs give equal keys.
    /// </summary>
    public static string Key(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    public static async Task<T?> ReadAsync<T>(string name)
    {
        await Gate.WaitAsync();
        try
        {
            var path = Path.Combine(Folder, $"{name}.json");
            if (!File.Exists(path)) return default;
            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<T>(stream);
        }
        catch (Exception exception) when (exception is IOException or JsonException) { return default; }
        finally { Gate.Release(); }
    }

    public static async Task WriteAsync<T>(string name, T value)
    {
        await Gate.WaitAsync();
        try
        {
            Directory.CreateDirectory(Folder);
            var path = Path.Combine(Folder, $"{name}.json");
            // Writing the .tmp file first means the target is replaced only once the whole
            // document is written; the move overwrites any existing file.
            var temp = path + ".tmp";
            await using (var stream = File.Create(temp)) await JsonSerializer.SerializeAsync(stream, value);
            File.Move(temp, path, overwrite: true);
        }
        finally { Gate.Release(); }
    }
}
