using System.IO;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace AplikacijaWindows;

// Logo kanala kao prava bitmapa, učitana s mreže. Generacijski brojač odbacuje
// zakašnjele odgovore kad se red reciklira pri brzom listanju.
public sealed class RemoteLogo : Image
{
    public static readonly DependencyProperty ChannelNameProperty =
        DependencyProperty.Register(nameof(ChannelName), typeof(string),
            typeof(RemoteLogo), new PropertyMetadata("", Changed));
    public static readonly DependencyProperty CountryProperty =
        DependencyProperty.Register(nameof(Country), typeof(string),
            typeof(RemoteLogo), new PropertyMetadata("", Changed));
    public static readonly DependencyProperty UrlProperty =
        DependencyProperty.Register(nameof(Url), typeof(string),
            typeof(RemoteLogo), new PropertyMetadata("", Changed));
    /// <summary>
    /// One shared client serves all logos; the 5 s timeout bounds the header request.
    /// </summary>
    private static readonly HttpClient Client = new()
    {
        Timeout = TimeSpan.FromSeconds(5)
    };
    /// <summary>
    /// At most four downloads run at once, however many rows are on screen.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(4);
    private static readonly ConcurrentDictionary<string, BitmapSource> Cache = new();
    private static readonly ConcurrentDictionary<string, string?> FallbackCache = new();
    /// <summary>
    /// Every Begin bumps this counter; an async load whose number no longer matches has been
    /// overtaken and drops its result.
    /// </summary>
    private int version;

    public string ChannelName
    {
        get => (string)GetValue(ChannelNameProperty);
        set => SetValue(ChannelNameProperty, value);
    }

    public string Country
    {
        get => (string)GetValue(CountryProperty);
        set => SetValue(CountryProperty, value);
    }

    public string Url
    {
        get => (string)GetValue(UrlProperty);
        set => SetValue(UrlProperty, value);
    }

    public RemoteLogo()
    {
        Loaded += (_, _) => Begin();
        // Logo u redu virtualiziranog popisa reciklira se za drugu stanicu; prazan
        // izvor sprječava prikaz prethodnog logotipa dok novi ne stigne.
        Unloaded += (_, _) => Source = null;
    }

    private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs _)
    {
        var image = (RemoteLogo)d;
        // Clearing first keeps the old logo from showing for the new channel; reloading waits
        // until the control is loaded.
        image.Source = null;
        if (image.IsLoaded) image.Begin();
    }

    // Ako je zamjenski logo već poznat, predmemorirana bitmapa postavlja se odmah;
    // inače se traženje zamjene radi izvan glavne niti, da listanje ne zapinje.
    private void Begin()
    {
        var request = ++version;
        var name = ChannelName;
        var country = Country;
        // The newline separator keeps name and country apart in the key, so "ab"+"c" and "a"+"bc"
        // differ.
        var key = name + "\n" + country;
        if (!FallbackCache.TryGetValue(key, out var fallback))
        {
            // The fallback is unknown yet, so LoadAsync resolves it off the UI thread before
            // fetching.
            _ = LoadAsync(request, null, false);
            return;
        }

        foreach (var candidate in Candidates(Url, fallback))
            if (Cache.TryGetValue(candidate, out var cached))
            {
                Source = cached;
                return;
            }

        _ = LoadAsync(request, fallback, true);
    }

    /// <summary>
    /// Url is tried before the fallback; blanks are skipped and an identical fallback is tried only
    /// once.
    /// </summary>
    private static IEnumerable<string> Candidates(string primary, string? fallback)
        => new[] { primary, fallback }
            .Where(u => !string.IsNullOrWhiteSpace(u))
            .Distinct(StringComparer.Ordinal)!;

    // Traženje zamjenskog logotipa ide u Task; nastavci se vraćaju na glavnu nit,
    // gdje nastaje bitmapa i postavlja se Source.
    private async Task LoadAsync(int request, string? fallback, bool resolved)
    {
        var primary = Url;
        if (!resolved)
        {
            var name = ChannelName;
            var country = Country;
            fallback = await Task.Run(() => StationArtwork.FindLogo(name, country));
            // A crude size cap: past 2000 entries the whole cache is dropped rather than trimmed.
            if (FallbackCache.Count > 2000) FallbackCache.Clear();
            FallbackCache[name + "\n" + country] = fallback;
        }
        foreach (var candidate in Candidates(primary, fallback))
        {
            // Checked before and after each await, because the row may be recycled or unloaded
            // while the download runs.
            if (request != version || !IsLoaded) return;
            var bitmap = await FetchAsync(candidate);
            if (request != version || !IsLoaded) return;
            if (bitmap != null)
            {
                Source = bitmap;
                return;
            }
        }
    }

    // Granice: shema (samo http/https, bez file:// i UNC putanja), veličina
    // (memorija), vrijeme (zaglavljena veza ne smije držati red). Veličina se
    // provjerava i u zaglavlju i pri stvarnom čitanju.
    private static async Task<BitmapSource?> FetchAsync(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            return null;
        // Cache hits skip the semaphore; the second lookup inside catches a download finished by
        // another caller while this one waited.
        if (Cache.TryGetValue(url, out var known)) return known;
        await Gate.WaitAsync();
        try
        {
            if (Cache.TryGetValue(url, out known)) return known;
            using var response = await Client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
            // ContentLength may be absent, in which case the comparison is false and only the read
            // loop enforces the 2,000,000-byte cap.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > 2_000_000)
                return null;
            // A second 5 s limit covers the body read, since the client timeout ends once headers
            // arrive.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
            using var data = new MemoryStream();
            var buffer = new byte[8192];
            int read;
            while ((read = await input.ReadAsync(buffer, timeout.Token)) > 0)
            {
                if (data.Length + read > 2_000_000) return null;
                data.Write(buffer, 0, read);
            }
            data.Position = 0;
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes everything now, so the MemoryStream can be disposed when the method
            // returns.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // Logotipi se prikazuju najviše 64 piksela široki; dekodiranje u toj širini štedi memoriju.
            bitmap.DecodePixelWidth = 64;
            bitmap.StreamSource = data;
            bitmap.EndInit();
            // Freezing lets a bitmap built on a pool thread be handed to the UI thread.
            bitmap.Freeze();
            // Past 400 bitmaps the cache is emptied entirely and refills on demand.
            if (Cache.Count > 400) Cache.Clear();
            Cache[url] = bitmap;
            return bitmap;
        }
        catch
        {
            return null;
        }
        finally
        {
            Gate.Release();
        }
    }
}
