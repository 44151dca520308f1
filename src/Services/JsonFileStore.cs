/*
 * Base for list-valued stores: each subclass names one file, and the whole list is read or written
 * through LocalData under that name.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Linq;
using System.Threading.Tasks;
using AplikacijaWindows.Models;

namespace AplikacijaWindows.Services;

public abstract class JsonFileStore<T>
{
    private readonly string _filePath;

    protected JsonFileStore(string fileName)
    {
        var directory = LocalData.Folder;
        Directory.CreateDirectory(directory);
        _filePath = Path.Combine(directory, fileName);
    }

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    protected async Task<List<T>> ReadListAsync()
    {
        if (!File.Exists(_filePath)) return new List<T>();
        // The name passed on is the file name minus its extension, so playlists.json is read as
        // playlists and resolves back to the same path; null or unreadable content yields an empty
        // list.
        return await LocalData.ReadAsync<List<T>>(Path.GetFileNameWithoutExtension(_filePath)) ?? new List<T>();
    }

    protected async Task WriteListAsync(IEnumerable<T> items)
    {
        await LocalData.WriteAsync(Path.GetFileNameWithoutExtension(_filePath), items.ToList());
    }
}
