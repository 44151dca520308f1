/*
 * Drives the main window of a playlist player. It merges saved and server-provided playlists into
 * one list, loads the chosen playlist's channels from a memory cache, a disk cache or the loader,
 * and narrows them through category, group and text filters into VisibleChannels. Selecting a
 * playlist, category or group starts the next stage from its property setter. Async loads,
 * searches and plays capture a counter token (loadVersion, globalSearchVersion, playRequest) so
 * that results arriving after a newer request are dropped. Favorites and recent play times are
 * written to local storage when they change, and settings and app state are written through a 500
 * ms debounce or a direct SaveSettingsAsync call, which do nothing until InitializeAsync has been
 * called.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows.Data;
using System.Windows.Threading;
using AplikacijaWindows.Models;
using AplikacijaWindows.Services;

namespace AplikacijaWindows.ViewModels;

public sealed class MainViewModel : ViewModelBase
{
    /// <summary>
    /// At most this many loaded playlists stay in memory. Eviction follows first-insertion order
    /// (see Remember).
    /// </summary>
    private const int MemoryCacheLimit = 3;
    public const int CatalogWatchSeconds = 10;
    /// <summary>
    /// The base address comes from the PLAYLIST_API_URL environment variable, read once when the
    /// view model is built.
    /// </summary>
    private readonly RemoteApiClient api = new(Environment.GetEnvironmentVariable("PLAYLIST_API_URL"));
    private readonly SourceLoader loader = new();
    private readonly PlaylistRepository repository = new();
    private readonly FavoritesStore favorites = new();
    /// <summary>
    /// Favorites keyed by channel FavoriteKey. This map is what gets written back through
    /// favorites.SaveAsync.
    /// </summary>
    private readonly Dictionary<string, FavoriteRecord> favoriteMap = [];
    /// <summary>
    /// Loaded content by cache key. memoryOrder holds each key once, in the order it was first
    /// added, so Remember can evict the oldest.
    /// </summary>
    private readonly Dictionary<string, PlaylistContent> memory = [];
    private readonly Queue<string> memoryOrder = new();
    /// <summary>
    /// Last play time (UTC) per FavoriteKey, trimmed to the 200 newest entries in PlayAsync and
    /// persisted under "recent".
    /// </summary>
    private Dictionary<string, DateTime> recent = [];
    /// <summary>
    /// Every channel of the current playlist, plus any portal movies or series appended by
    /// LoadVodAsync. The category, group and search filters all read from it.
    /// </summary>
    private List<ChannelItem> all = [];
    /// <summary>
    /// Each keystroke restarts this timer, so filtering runs 180 ms after typing stops.
    /// </summary>
    private readonly DispatcherTimer searchTimer = new() { Interval = TimeSpan.FromMilliseconds(180) };
    private readonly DispatcherTimer saveTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly DispatcherTimer catalogTimer = new() { Interval = TimeSpan.FromSeconds(CatalogWatchSeconds) };
    /// <summary>
    /// Set while a catalog refresh runs so that a timer tick cannot start a second one.
    /// </summary>
    private bool catalogBusy;
    /// <summary>
    /// Each new load, global search or play request increments its counter. Code after an await
    /// compares its captured value with the counter to discard stale results.
    /// </summary>
    private int loadVersion;
    private int playRequest;
    private int globalSearchVersion;
    /// <summary>
    /// Playlist id plus VOD type for portal sections that are already loaded or in flight. Cleared
    /// on every content load.
    /// </summary>
    private readonly HashSet<string> loadedVod = [];
    private bool initialized;
    /// <summary>
    /// True while PopulatePlaylistsAsync rebuilds Playlists, so the SelectedPlaylist setter neither
    /// starts a load nor schedules a save.
    /// </summary>
    private bool populating;
    private PlaylistInfo? playlist;
    private CategoryItem? category;
    private TvCountryGroup? country;
    private ChannelItem? channel;
    private IReadOnlyList<ChannelItem> visible = Array.Empty<ChannelItem>();

    public MainViewModel()
    {
        // Built here with the default settings and rebuilt in InitializeAsync once the saved
        // settings have been read.
        Parental = new ParentalControl(Settings);
        // The filters read CountrySearch and PlaylistSearch each time they are evaluated, and
        // those setters call Refresh so the views re-run them. Example: a search of "ne" keeps a
        // group named "News" because the match ignores case.
        CountryView = CollectionViewSource.GetDefaultView(Countries);
        CountryView.Filter = o => o is TvCountryGroup g && g.Country.Contains(CountrySearch, StringComparison.OrdinalIgnoreCase);
        PlaylistView = CollectionViewSource.GetDefaultView(Playlists);
        PlaylistView.Filter = o => o is PlaylistInfo p && p.Name.Contains(PlaylistSearch, StringComparison.OrdinalIgnoreCase);
        SearchAllListsCommand = new AsyncRelayCommand(SearchAllListsAsync);
        RefreshContentCommand = new AsyncRelayCommand(() => LoadContentAsync(true));
        AddCustomPlaylistCommand = new AsyncRelayCommand(AddPlaylistAsync);
        // The returned task is discarded, so errors surface only through the status messages these
        // methods set in their catch blocks.
        PlayChannelCommand = new RelayCommand<ChannelItem>(c => _ = PlayAsync(c));
        ToggleFavoriteCommand = new RelayCommand<ChannelItem>(c => _ = ToggleFavoriteAsync(c));
        PlaySelectedCommand = new RelayCommand(() => _ = PlayAsync(SelectedChannel));
        // Bumping playRequest makes a stream still being resolved by PlayAsync get dropped. A null
        // URL is then sent to the PlayRequested handler. unchecked lets the counter wrap instead
        // of throwing in a checked build.
        StopCommand = new RelayCommand(() => { unchecked { playRequest++; } PlayRequested?.Invoke(this, null); PlayingChannel = null; NotifyPropertyChanged(nameof(PlayingChannel)); });
        OpenSelectedCommand = new RelayCommand(() => _ = PlayAsync(SelectedChannel, true));
        // Timer ticks run on the dispatcher thread. Each one-shot timer stops itself before doing
        // its work.
        searchTimer.Tick += (_, _) => { searchTimer.Stop(); FilterChannels(); };
        saveTimer.Tick += async (_, _) => { saveTimer.Stop(); await SaveSettingsAsync(); };
        // The catalog timer keeps running. Each tick refreshes silently, and RefreshPlaylistsAsync
        // skips ticks while a refresh is still in progress.
        catalogTimer.Tick += async (_, _) => await RefreshPlaylistsAsync(true);
    }

    public void StopCatalogWatch() => catalogTimer.Stop();

    /// <summary>
    /// Identity string used to tell whether the playlist list changed. Any difference in id, name,
    /// type, URL or MAC text forces a rebuild.
    /// </summary>
    private static string Signature(PlaylistInfo p)
        => $"{p.Id}|{p.Name}|{p.SourceType}|{p.SourceUrl}|{p.MacAddresses}";

    /// <summary>
    /// Worked example with limit 3: adding A, B, C, D queues A B C D; the count of 4 exceeds 3, so
    /// A is dequeued and removed. Storing an existing key only replaces its content and does not
    /// move it in the queue.
    /// </summary>
    private void Remember(string key, PlaylistContent content)
    {
        if (!memory.ContainsKey(key))
            memoryOrder.Enqueue(key);
        memory[key] = content;
        while (memoryOrder.Count > MemoryCacheLimit)
            memory.Remove(memoryOrder.Dequeue());
    }

    public ObservableCollection<PlaylistInfo> Playlists { get; } = [];
    public ObservableCollection<CategoryItem> Categories { get; } = [];
    public ObservableCollection<TvCountryGroup> Countries { get; } = [];
    public ICollectionView CountryView { get; }
    public ICollectionView PlaylistView { get; }
    public IReadOnlyList<ChannelItem> VisibleChannels { get => visible; private set => SetProperty(ref visible, value); }
    public ParentalControl Parental { get; private set; }
    public Func<ChannelItem, bool>? AuthorizePlayback { get; set; }
    public event EventHandler<string?>? PlayRequested;
    public event EventHandler? PlaylistSaved;
    public PlayerSettings Settings { get; private set; } = new();
    public ChannelItem? PlayingChannel { get; private set; }
    public PlaylistInfo? SelectedPlaylist
    {
        get => playlist;
        // Changing the playlist starts a content load (not awaited) and schedules a settings save
        // so the last playlist id is stored. Neither happens during PopulatePlaylistsAsync.
        set { if (SetProperty(ref playlist, value) && !populating) { _ = LoadContentAsync(); SaveSoon(); } }
    }
    public CategoryItem? SelectedCategory
    {
        get => category;
        set
        {
            if (SetProperty(ref category, value))
            {
                // Clearing the group first means BuildCountries finds no previous group and falls
                // back to the first entry, the all-groups one.
                country = null;
                BuildCountries();
                FilterChannels();
                // Portal movies and series are fetched only when their category is first opened on
                // a MAC source.
                if (SelectedPlaylist?.SourceType == "MAC" &&
                    value?.Type is "movies" or "series")
                    _ = LoadVodAsync(value!.Type);
            }
        }
    }
    public TvCountryGroup? SelectedCountry { get => country; set { if (SetProperty(ref country, value)) FilterChannels(); } }
    public ChannelItem? SelectedChannel { get => channel; set => SetProperty(ref channel, value); }
    private string search = "";
    public string SearchText
    {
        get => search;
        set
        {
            if (SetProperty(ref search, value))
            {
                // Typing invalidates a running all-lists search so its results cannot overwrite
                // the list, then restarts the debounce.
                globalSearchVersion++;
                searchTimer.Stop();
                searchTimer.Start();
            }
        }
    }
    private string countrySearch = "";
    public string CountrySearch { get => countrySearch; set { if (SetProperty(ref countrySearch, value)) CountryView.Refresh(); } }
    private string playlistSearch = "";
    public string PlaylistSearch { get => playlistSearch; set { if (SetProperty(ref playlistSearch, value)) PlaylistView.Refresh(); } }
    private bool sortFavorites = true;
    public bool SortFavoritesFirst { get => sortFavorites; set { if (SetProperty(ref sortFavorites, value)) FilterChannels(); } }
    private bool busy;
    public bool IsBusy { get => busy; private set => SetProperty(ref busy, value); }
    private string status = "Odaberite listu ili dodajte svoju adresu.";
    public string StatusMessage { get => status; set => SetProperty(ref status, value); }
    private string customName = "", customUrl = "", customMac = "";
    public string CustomPlaylistName { get => customName; set => SetProperty(ref customName, value); }
    public string CustomPlaylistUrl { get => customUrl; set => SetProperty(ref customUrl, value); }
    public string CustomMacAddresses { get => customMac; set => SetProperty(ref customMac, value); }
    private bool isMac;
    public bool IsMacSourceSelected { get => isMac; set { if (SetProperty(ref isMac, value)) NotifyPropertyChanged(nameof(IsM3uSourceSelected)); } }
    /// <summary>
    /// The M3U flag is the inverse of the MAC flag. Setting it to false does nothing, since only
    /// the MAC side stores state.
    /// </summary>
    public bool IsM3uSourceSelected { get => !isMac; set { if (value) IsMacSourceSelected = false; } }
    public AsyncRelayCommand SearchAllListsCommand { get; }
    public AsyncRelayCommand RefreshContentCommand { get; }
    public AsyncRelayCommand AddCustomPlaylistCommand { get; }
    public RelayCommand<ChannelItem> PlayChannelCommand { get; }
    public RelayCommand<ChannelItem> ToggleFavoriteCommand { get; }
    public RelayCommand PlaySelectedCommand { get; }
    public RelayCommand StopCommand { get; }
    public RelayCommand OpenSelectedCommand { get; }

    public async Task InitializeAsync()
    {
        // The flag is set before any await, so a second call during startup returns at once. It
        // also enables SaveSoon and SaveSettingsAsync.
        if (initialized) return;
        initialized = true;
        try
        {
            var saved = await LocalData.ReadAsync<PlayerSettings>("player-settings");
            // Without saved settings, hardware decoding defaults from the WPF rendering tier,
            // which sits in the high 16 bits of Tier. Any tier above 0 turns it on.
            Settings = saved ?? new PlayerSettings { HardwareDecoding = System.Windows.Media.RenderCapability.Tier >> 16 > 0 };
            // Rebuilt so that parental control works with the loaded settings instead of the
            // defaults used by the constructor.
            Parental = new ParentalControl(Settings);
            var state = await LocalData.ReadAsync<AppState>("appstate");
            SortFavoritesFirst = state?.SortFavoritesFirst ?? true;
            // Favorites load before any playlist so that LoadContentAsync can mark them while
            // building channels.
            foreach (var item in await favorites.LoadAsync()) favoriteMap[item.Key] = item;
            var cachedRecent = await LocalData.ReadAsync<Dictionary<string, DateTime>>("recent");
            recent = cachedRecent ?? [];
            var cachedServerLists = await LocalData.ReadAsync<List<PlaylistInfo>>("server-lists");
            // Cached server lists are shown first; the live catalog follows in the refresh below.
            await PopulatePlaylistsAsync(cachedServerLists ?? []);
            // Restores the last playlist, and with populating false this setter starts its content
            // load. No match gives null and no load.
            SelectedPlaylist = Playlists.FirstOrDefault(p => p.Id == state?.LastPlaylistId);
            await RefreshPlaylistsAsync(false);
            // Polling starts only after the first refresh, so the first tick comes ten seconds
            // after that refresh ends.
            catalogTimer.Start();
        }
        catch (Exception ex) { StatusMessage = "Ne mogu učitati postavke: " + ex.Message; }
    }

    private async Task PopulatePlaylistsAsync(IEnumerable<PlaylistInfo> remote)
    {
        var local = await repository.LoadAsync();
        var selected = SelectedPlaylist;
        // Saved entries get a "local:" id prefix and come before the server entries.
        var list = local.Select(p => new PlaylistInfo { Id = "local:" + p.Id, Name = p.Name, SourceUrl = p.SourceUrl, SourceType = p.SourceType, MacAddresses = p.MacAddresses }).Concat(remote).ToList();
        // An unchanged list, compared by Signature in order, is left alone, so polling does not
        // reset the selection or the bound views.
        if (list.Count == Playlists.Count &&
            list.Select(Signature).SequenceEqual(Playlists.Select(Signature)))
            return;
        // A new entry matching the selected one by id, URL and MAC text is swapped for the
        // existing object. This keeps the selection the same reference, so no reload follows.
        for (var i = 0; i < list.Count; i++)
            if (selected != null && list[i].Id == selected.Id && list[i].SourceUrl == selected.SourceUrl && list[i].MacAddresses == selected.MacAddresses) list[i] = selected;
        populating = true;
        Playlists.Clear();
        foreach (var p in list) Playlists.Add(p);
        // Selection is restored by id only; if that id is gone, it becomes null.
        SelectedPlaylist = list.FirstOrDefault(p => p.Id == selected?.Id);
        populating = false;
        // A reload runs only when the selection object changed. That happens with a different URL
        // or MAC under the same id, or with a removed playlist, whose null selection clears the
        // content.
        if (!ReferenceEquals(selected, SelectedPlaylist)) await LoadContentAsync();
    }

    private async Task RefreshPlaylistsAsync(bool silent = false)
    {
        // Timer ticks can arrive while a slow request is still pending; the flag makes them return
        // instead of overlapping.
        if (catalogBusy) return;
        catalogBusy = true;
        try
        {
            var before = Playlists.Count;
            var remote = await api.GetPlaylistsAsync();
            // An empty server answer is handled like an unavailable server and does not overwrite
            // the cached lists.
            if (remote.Count > 0)
            {
                await LocalData.WriteAsync("server-lists", remote);
                await PopulatePlaylistsAsync(remote);
                // Silent refreshes report only a change in the number of lists. Explicit ones
                // prompt for a choice when nothing is selected.
                if (SelectedPlaylist == null && !silent)
                    StatusMessage = $"Dostupno {Playlists.Count} lista. Odaberite listu.";
                else if (silent && Playlists.Count != before)
                    StatusMessage = $"Katalog je osvježen · {Playlists.Count} lista.";
            }
            else
            {
                var cachedServerLists = await LocalData.ReadAsync<List<PlaylistInfo>>("server-lists");
                await PopulatePlaylistsAsync(cachedServerLists ?? []);
                if (!silent) StatusMessage = "Server nije dostupan. Sačuvane i vlastite liste su dostupne.";
            }
        }
        catch (Exception ex)
        {
            // Timer-driven failures stay silent, so polling does not overwrite the status every
            // ten seconds.
            if (!silent) StatusMessage = "Osvježavanje nije uspjelo: " + ex.Message;
        }
        finally { catalogBusy = false; }
    }

    private async Task LoadContentAsync(bool force = false)
    {
        // Starting a load cancels any all-lists search and makes every earlier load stale. After
        // each await the captured version is compared, and a stale load returns without touching
        // state. Example: loads 1 and 2 overlap; load 1 resumes, sees 1 != 2 and quits, and its
        // finally leaves IsBusy to load 2.
        globalSearchVersion++;
        var version = ++loadVersion;
        var source = SelectedPlaylist;
        // Everything from the previous playlist is cleared first, so a failed or empty load leaves
        // empty views rather than old channels.
        all = [];
        loadedVod.Clear();
        Countries.Clear();
        Categories.Clear();
        VisibleChannels = Array.Empty<ChannelItem>();
        SelectedChannel = null;
        if (source == null) { IsBusy = false; return; }
        IsBusy = true;
        // The key covers id, URL and MAC text, so a change to any of them gives a different cache
        // entry.
        var cacheKey = LocalData.Key(source.Id + source.SourceUrl + source.MacAddresses);
        try
        {
            PlaylistContent? content = null;
            // MAC portals and forced refreshes skip both the memory and disk caches. Other sources
            // try memory first, then the disk file.
            if (!force && source.SourceType != "MAC" && !memory.TryGetValue(cacheKey, out content))
                content = await LocalData.ReadAsync<PlaylistContent>("content-" + cacheKey);
            if (version != loadVersion) return;
            var usingCache = content != null;
            StatusMessage = "Učitavanje: " + source.Name + "…";
            // Only a cache miss reaches the loader, which runs on the thread pool.
            content ??= await Task.Run(() => loader.LoadAsync(source));
            if (version != loadVersion) return;
            // An empty playlist is reported as an error through the status, and it is neither
            // remembered nor written to disk.
            if (content.Channels.Count == 0) throw new InvalidOperationException("Lista nema dostupnih kanala.");
            Remember(cacheKey, content);
            all = content.Channels;
            var favNames = favoriteMap.Values.Select(f => (f.PlaylistName, f.Name, f.Group)).ToHashSet();
            // A channel counts as a favorite by key, or by matching playlist name, channel name
            // and group. A match stores the entry again under the current key, held in memory
            // until the next favorites save.
            foreach (var item in all) { item.IsFavorite = favoriteMap.ContainsKey(item.FavoriteKey) || favNames.Contains((item.PlaylistName, item.Name, item.Group)); if (item.IsFavorite) favoriteMap[item.FavoriteKey] = FavoritesStore.FromChannel(item); }
            // The fields are cleared directly, without notifications, before the first category is
            // selected below; that setter rebuilds groups and filters.
            category = null; country = null;
            var defs = new[] { ("all", "Svi kanali"), ("favorites", "Favoriti"), ("recent", "Nedavno"), ("tv", "Televizija"), ("movies", "Filmovi"), ("series", "Serije") };
            // Per-category counts: "all" counts everything, favorites and recent use the flag and
            // the timestamps, and the rest match the channel Type. Portal movies and series are
            // appended later, so their counts start from what this load returned.
            foreach (var (type, label) in defs) Categories.Add(new CategoryItem { Type = type, Label = label, Count = all.Count(c => type == "all" || (type == "favorites" ? c.IsFavorite : type == "recent" ? recent.ContainsKey(c.FavoriteKey) : c.Type == type)) });
            SelectedCategory = Categories[0];
            StatusMessage = $"{source.Name} · {all.Count:N0} kanala" + (usingCache ? " · Sačuvano na uređaju. Osvježi za novu verziju." : " · Ažurirano " + DateTime.Now.ToString("HH:mm"));
            // Only freshly loaded non-MAC content is written to disk; content that came from a
            // cache is not rewritten.
            if (!usingCache && source.SourceType != "MAC") await LocalData.WriteAsync("content-" + cacheKey, content);
        }
        catch (Exception ex)
        {
            if (version == loadVersion) StatusMessage = "Lista nije učitana: " + ex.Message;
        }
        finally { if (version == loadVersion) IsBusy = false; }
    }

    private async Task SearchAllListsAsync()
    {
        var term = SearchText.Trim();
        // Fewer than two characters after trimming refuses the search with a message.
        if (term.Length < 2)
        {
            StatusMessage = "Za pretragu svih lista unesite najmanje dva znaka.";
            return;
        }

        // The pending local filter is cancelled so it cannot replace the combined results.
        searchTimer.Stop();
        var version = unchecked(++globalSearchVersion);
        // MAC portals are left out of the all-lists search.
        var sources = Playlists.Where(p => p.SourceType != "MAC").ToList();
        var matches = new List<ChannelItem>();
        var failed = 0;
        // At most three playlists load at once; the rest wait on the semaphore.
        var gate = new SemaphoreSlim(3);
        try
        {
            StatusMessage = "Pretraživanje svih M3U lista…";
            async Task SearchOneAsync(PlaylistInfo source)
            {
                await gate.WaitAsync();
                try
                {
                    // A newer search, load or keystroke makes this search stale. Each source
                    // checks before and after its load.
                    if (version != globalSearchVersion) return;
                    var key = LocalData.Key(source.Id + source.SourceUrl + source.MacAddresses);
                    if (!memory.TryGetValue(key, out var content))
                        content = await LocalData.ReadAsync<PlaylistContent>("content-" + key);
                    content ??= await Task.Run(() => loader.LoadAsync(source));
                    if (version != globalSearchVersion) return;
                    Remember(key, content);
                    foreach (var channel in content.Channels.Where(c =>
                        c.Name.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                        c.DisplayGroup.Contains(term, StringComparison.OrdinalIgnoreCase)))
                    {
                        // Matches get the favorite flag by key only, without the name-based
                        // fallback used in LoadContentAsync.
                        channel.IsFavorite = favoriteMap.ContainsKey(channel.FavoriteKey);
                        matches.Add(channel);
                    }
                }
                catch { failed++; }
                finally { gate.Release(); }
            }

            // Results are shown only when the search is still current, sorted by name across all
            // lists.
            await Task.WhenAll(sources.Select(SearchOneAsync));
            if (version != globalSearchVersion) return;
            VisibleChannels = matches.OrderBy(c => c.Name).ToList();
            SelectedChannel = VisibleChannels.FirstOrDefault();
            StatusMessage = $"Sve M3U liste: {matches.Count} rezultata. Nedostupne liste: {failed}. MAC portale pretražite nakon otvaranja.";
        }
        finally { gate.Dispose(); }
    }

    private async Task LoadVodAsync(string type)
    {
        var source = SelectedPlaylist;
        if (source == null) return;
        // The key joins the playlist id and the type. Add returns false when that section is
        // already loaded or loading, so repeated selection fetches it once.
        var key = source.Id + type;
        if (!loadedVod.Add(key)) return;
        // The current load version is captured, not incremented, so switching playlists makes this
        // fetch stale. A stale or failed fetch removes its key so a later selection can retry.
        var version = loadVersion;
        try
        {
            StatusMessage = "Učitavanje " + (type == "movies" ? "filmova" : "serija") + "…";
            var content = await Task.Run(() => loader.LoadPortalAsync(source, type));
            if (version != loadVersion) { loadedVod.Remove(key); return; }
            foreach (var item in content.Channels)
            {
                item.IsFavorite = favoriteMap.ContainsKey(item.FavoriteKey);
                // Portal items are appended to the current channel set, and the category count
                // becomes the number just fetched.
                all.Add(item);
            }
            var target = Categories.FirstOrDefault(c => c.Type == type);
            if (target != null) target.Count = content.Channels.Count;
            BuildCountries();
            FilterChannels();
            StatusMessage = $"Učitano {content.Channels.Count} stavki.";
        }
        catch (Exception ex)
        {
            loadedVod.Remove(key);
            if (version == loadVersion) StatusMessage = ex.Message;
        }
    }

    private IEnumerable<ChannelItem> CategoryChannels()
        => SelectedCategory?.Type switch
        {
            "favorites" => all.Where(c => c.IsFavorite),
            "recent" => all.Where(c => recent.ContainsKey(c.FavoriteKey)),
            "tv" or "movies" or "series" => all.Where(c => c.Type == SelectedCategory.Type),
            _ => all
        };

    /// <summary>
    /// Groups start with an all-groups entry holding every channel of the category, followed by one
    /// group per DisplayGroup in key order. The previous group is kept by name when it still
    /// exists; otherwise the first entry is chosen.
    /// </summary>
    private void BuildCountries()
    {
        var selected = country?.Country;
        var source = CategoryChannels().ToList();
        Countries.Clear();
        Countries.Add(new TvCountryGroup { Country = "Sve države", Channels = source });
        foreach (var g in source.GroupBy(c => c.DisplayGroup).OrderBy(g => g.Key))
            Countries.Add(new TvCountryGroup { Country = g.Key, Channels = g.ToList() });
        // The field is set directly and then announced, so the view updates without the setter
        // running FilterChannels. Callers filter afterwards.
        country = Countries.FirstOrDefault(c => c.Country == selected) ?? Countries.FirstOrDefault();
        NotifyPropertyChanged(nameof(SelectedCountry));
    }

    private void FilterChannels()
    {
        // Falls back to the category's channels only when no group is selected.
        IEnumerable<ChannelItem> q = SelectedCountry?.Channels ?? CategoryChannels();
        if (!string.IsNullOrWhiteSpace(SearchText)) q = q.Where(c => c.Name.Contains(SearchText.Trim(), StringComparison.OrdinalIgnoreCase) || c.DisplayGroup.Contains(SearchText.Trim(), StringComparison.OrdinalIgnoreCase));
        // Recent sorts by last play time, newest first, and a channel without a time gets the
        // default date and lands last. Otherwise favorites come first when enabled, then names in
        // culture-aware, case-insensitive order.
        q = SelectedCategory?.Type == "recent" ? q.OrderByDescending(c => recent.GetValueOrDefault(c.FavoriteKey)) : SortFavoritesFirst ? q.OrderByDescending(c => c.IsFavorite).ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase) : q.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase);
        VisibleChannels = q.ToList();
        // Keeps the current selection if it survived the filter; otherwise picks the first row, or
        // null for an empty list.
        if (SelectedChannel == null || !VisibleChannels.Contains(SelectedChannel)) SelectedChannel = VisibleChannels.FirstOrDefault();
    }

    public void Navigate(string type)
    {
        // Clearing the search restarts the debounce, so a filter also runs 180 ms later. An
        // unknown type selects no category, which shows every channel.
        SearchText = "";
        CountrySearch = "";
        SelectedCategory = Categories.FirstOrDefault(c => c.Type == type);
        SelectedCountry = Countries.FirstOrDefault();
    }
    public async Task PlayAsync(ChannelItem? item, bool external = false)
    {
        // Adult content under parental control needs the AuthorizePlayback callback to return
        // true. With no callback, it stays blocked and the method returns quietly.
        if (item == null || (Parental.Enabled && ParentalControl.IsAdult(item) && AuthorizePlayback?.Invoke(item) != true)) return;
        try
        {
            // A newer play or a stop changes playRequest while the stream resolves, and this
            // request then ends without playing.
            var request = ++playRequest;
            var url = await loader.ResolveStreamAsync(item);
            if (request != playRequest) return;
            // The resolved address may carry extra text after a '|'. Only the part before it is
            // validated and opened externally, while the internal player gets the whole string.
            var mediaUrl = url.Split('|')[0];
            if (!Uri.TryCreate(mediaUrl, UriKind.Absolute, out var uri) ||
                uri.Scheme is not ("http" or "https" or "rtsp" or "rtmp" or "udp"))
                throw new InvalidOperationException("Kanal nema valjanu adresu streama.");
            SelectedChannel = item;
            // External playback hands the address to the shell's default handler.
            if (external) Process.Start(new ProcessStartInfo(mediaUrl) { UseShellExecute = true });
            else { PlayingChannel = item; NotifyPropertyChanged(nameof(PlayingChannel)); PlayRequested?.Invoke(this, url); }
            // Example of the cap: playing a 201st distinct channel pushes the oldest timestamp
            // out, since only the 200 newest survive the re-sort.
            recent[item.FavoriteKey] = DateTime.UtcNow; recent = recent.OrderByDescending(p => p.Value).Take(200).ToDictionary(p => p.Key, p => p.Value);
            await LocalData.WriteAsync("recent", recent);
            // The recent list is written at once; the debounced save stores settings and app
            // state.
            SaveSoon();
        }
        catch (Exception ex) { StatusMessage = "Reprodukcija nije pokrenuta: " + ex.Message; }
    }
    public void PlayAdjacent(int delta)
    {
        var list = VisibleChannels.ToList();
        // FindIndex gives -1 when the playing channel is not in the list, so delta 1 starts at
        // index 0 and delta -1 does nothing. Example: playing index 4 of 10, delta 1 plays index
        // 5; at index 9, delta 1 does nothing.
        var index = list.FindIndex(c => c.FavoriteKey == PlayingChannel?.FavoriteKey) + delta;
        if (index >= 0 && index < VisibleChannels.Count) _ = PlayAsync(VisibleChannels[index]);
    }
    private async Task ToggleFavoriteAsync(ChannelItem? item)
    {
        if (item == null) return;
        try
        {
            item.IsFavorite = !item.IsFavorite;
            // Removal also drops entries matching by playlist name, channel name and group, the
            // same fallback used when marking favorites on load, so the item is not marked again
            // on the next load.
            if (item.IsFavorite) favoriteMap[item.FavoriteKey] = FavoritesStore.FromChannel(item);
            else foreach (var key in favoriteMap.Where(p => p.Key == item.FavoriteKey || p.Value.Name == item.Name && p.Value.PlaylistName == item.PlaylistName && p.Value.Group == item.Group).Select(p => p.Key).ToList()) favoriteMap.Remove(key);
            // The whole map is saved each time. Groups are rebuilt because the favorites category
            // can gain or lose this item.
            await favorites.SaveAsync(favoriteMap.Values.ToList());
            BuildCountries();
            FilterChannels();
            var favoritesCategory = Categories.FirstOrDefault(c => c.Type == "favorites"); if (favoritesCategory != null) favoritesCategory.Count = all.Count(c => c.IsFavorite);
        }
        catch (Exception ex) { StatusMessage = "Favoriti nisu sačuvani: " + ex.Message; }
    }
    private async Task AddPlaylistAsync()
    {
        try
        {
            var url = CustomPlaylistUrl.Trim();
            // Only absolute HTTP or HTTPS addresses are accepted.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var parsedUrl) || parsedUrl.Scheme is not ("http" or "https"))
                throw new ArgumentException("Unesite ispravnu HTTP/HTTPS adresu.");
            // For a MAC source, at least one entry, split on commas, semicolons or line breaks,
            // must be six colon-separated hex pairs. The other entries are not checked.
            if (IsMacSourceSelected && !CustomMacAddresses.Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Any(s => Regex.IsMatch(s.Trim(), "^([0-9A-Fa-f]{2}:){5}[0-9A-Fa-f]{2}$")))
                throw new ArgumentException("Unesite MAC adresu u obliku 00:1A:79:00:00:00.");
            var list = await repository.LoadAsync();
            // The duplicate check ignores URL case but compares the MAC text exactly as it would be
            // saved: trimmed, and empty for an M3U list.
            if (list.Any(p => p.SourceUrl.Equals(url, StringComparison.OrdinalIgnoreCase) && p.MacAddresses == (IsMacSourceSelected ? CustomMacAddresses.Trim() : ""))) throw new ArgumentException("Ta lista je već sačuvana.");
            var entry = new PlaylistEntry
            {
                Name = string.IsNullOrWhiteSpace(CustomPlaylistName) ? parsedUrl.Host : CustomPlaylistName.Trim(),
                SourceUrl = url,
                SourceType = IsMacSourceSelected ? "MAC" : "M3U",
                MacAddresses = IsMacSourceSelected ? CustomMacAddresses.Trim() : ""
            };
            // Passing only the non-local entries makes PopulatePlaylistsAsync reread saved lists
            // from the repository, so the new one appears with its local: id.
            list.Add(entry); await repository.SaveAsync(list); await PopulatePlaylistsAsync(Playlists.Where(p => !p.IsLocal).ToList()); CustomPlaylistUrl = CustomMacAddresses = CustomPlaylistName = "";
            PlaylistSaved?.Invoke(this, EventArgs.Empty);
            // Selecting the new list starts its load through the setter.
            SelectedPlaylist = Playlists.FirstOrDefault(p => p.Id == "local:" + entry.Id);
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }
    public async Task RemoveSelectedPlaylistAsync()
    {
        var selected = SelectedPlaylist;
        // Server lists cannot be removed; only entries flagged IsLocal can.
        if (selected == null || !selected.IsLocal) { StatusMessage = "Mogu se ukloniti samo vlastite liste."; return; }
        try
        {
            // Saved ids lack the local: prefix, so it is added back for the comparison.
            var list = await repository.LoadAsync(); list.RemoveAll(p => "local:" + p.Id == selected.Id);
            // Clearing the selection first starts an empty load that clears the channel views and
            // schedules a save.
            await repository.SaveAsync(list); SelectedPlaylist = null; Playlists.Remove(selected); StatusMessage = "Vlastita lista je uklonjena.";
        }
        catch (Exception ex) { StatusMessage = "Brisanje nije uspjelo: " + ex.Message; }
    }
    /// <summary>
    /// Each call restarts the 500 ms timer, so a burst of changes gives one save. Nothing is
    /// scheduled before initialization.
    /// </summary>
    private void SaveSoon()
    {
        if (!initialized) return;
        saveTimer.Stop();
        saveTimer.Start();
    }

    public async Task SaveSettingsAsync()
    {
        // Does nothing until InitializeAsync has been called.
        if (!initialized) return;
        try
        {
            await LocalData.WriteAsync("player-settings", Settings);
            // App state keeps the last playlist id and the sort flag that InitializeAsync
            // restores.
            await LocalData.WriteAsync("appstate", new AppState { LastPlaylistId = SelectedPlaylist?.Id, SortFavoritesFirst = SortFavoritesFirst });
        }
        catch (Exception ex) { StatusMessage = "Postavke nisu sačuvane: " + ex.Message; }
    }
}
