/*
 * Hosts a LibVLC player inside the main window and connects it to MainViewModel: the view model
 * raises PlayRequested with a stream address, and OnPlay creates the player on first use, then
 * StartStream builds the media with its options. Player events are sent back to the UI thread,
 * where they update the status text, the keep-awake request and a two-second retry timer that also
 * handles falling back from hardware to software decoding. Fullscreen saves the window settings
 * and hides the browsing panels, and leaving it restores them. Closing saves settings first; only
 * after that is VLC torn down, in a fixed order.
 */
using AplikacijaWindows.ViewModels;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using LibVLCSharp.Shared;

namespace AplikacijaWindows;

public partial class MainWindow
{
    // Postavke i izvori se učitavaju tek nakon što se prozor pokaže.
    private readonly MainViewModel vm = new();
    /// <summary>
    /// Created together with player by InitializePlayerAsync and disposed last in OnClosed, after
    /// the media and the player.
    /// </summary>
    private LibVLC? vlc;
    private LibVLCSharp.Shared.MediaPlayer? player;
    private Media? media;
    private PlayerOverlay? overlay;
    private bool isFullscreen;
    private WindowState savedWindowState;
    private WindowStyle savedWindowStyle;
    private ResizeMode savedResizeMode;
    private double savedMinWidth;
    private double savedMinHeight;
    /// <summary>
    /// Shared initialization task, so overlapping play requests create only one LibVLC; OnPlay
    /// clears it after a failure so the next request tries again.
    /// </summary>
    private Task? initializePlayer;
    /// <summary>
    /// Incremented on every play request and on close, so an OnPlay whose await finishes after a
    /// newer request or a close can tell it is stale and stop.
    /// </summary>
    private int playVersion;
    /// <summary>
    /// Set on the first close attempt; it stops player callbacks, retries and late initialization
    /// from touching a window that is being torn down.
    /// </summary>
    private bool closing;
    /// <summary>
    /// Address of the current stream, with any "|" header suffix; null means nothing should be
    /// playing, which disables retries and fullscreen.
    /// </summary>
    private string? currentUrl;
    /// <summary>
    /// Counts timer-driven restarts of the current stream; retries stop at 3 and it is reset on
    /// each new play request.
    /// </summary>
    private int recoveryAttempts;
    /// <summary>
    /// Once set, StartStream forces software decoding for this stream even when the
    /// HardwareDecoding setting is on.
    /// </summary>
    private bool hardwareFallback;
    /// <summary>
    /// Used as a one-shot delay: the Tick handler stops the timer before retrying, so each Start
    /// gives at most one restart.
    /// </summary>
    private readonly DispatcherTimer recovery = new() { Interval = TimeSpan.FromSeconds(2) };

    /// <summary>
    /// RenderCapability.Tier keeps the tier in its high word, so the shift gives 0, 1 or 2; Modal
    /// uses it to pick the dialog backdrop.
    /// </summary>
    private static int RenderTier => RenderCapability.Tier >> 16;
    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    /// <summary>
    /// The parameterless constructor loads data; passing false skips the catalog and settings load
    /// and leaves the window empty.
    /// </summary>
    public MainWindow() : this(true) { }

    public MainWindow(bool loadData)
    {
        InitializeComponent();
        DataContext = vm;
        // The PIN dialog runs through Modal so the video surface is hidden while it is open; the
        // callback returns false unless the dialog confirms.
        vm.AuthorizePlayback = _ => { var ok = false; Modal(() => ok = AppDialogs.Pin(this, vm.Parental)); return ok; };
        vm.PlayRequested += OnPlay;
        // Settings are not available until InitializeAsync finishes, so the stored volume and
        // layout are applied only after it.
        if (loadData) ContentRendered += async (_, _) => { await vm.InitializeAsync(); VolumeSlider.Value = vm.Settings.Volume; ApplyLayout(); };
        PreviewKeyDown += OnKeys;
        Closed += OnClosed;
        // The first close is cancelled so the async settings save can finish; Close is then called
        // again, and closing makes this handler return at once so the window really closes.
        Closing += async (_, e) =>
        {
            if (closing) return;
            e.Cancel = true;
            closing = true;
            vm.StopCatalogWatch();
            await vm.SaveSettingsAsync();
            player?.Stop();
            await Dispatcher.InvokeAsync(Close);
        };
        // Each tick restarts the stream once; with a cap of 3 a broken stream gets at most three
        // restarts two seconds apart before the error handler gives up.
        recovery.Tick += (_, _) => { recovery.Stop(); if (!closing && currentUrl is not null && recoveryAttempts < 3) { recoveryAttempts++; StartStream(currentUrl); } };
    }

    private async Task EnsurePlayerAsync()
    {
        // Nothing to do once the player exists; the awaited task may still be in progress for
        // callers that arrive earlier.
        if (player is not null) return;
        initializePlayer ??= InitializePlayerAsync();
        await initializePlayer;
    }

    private async Task InitializePlayerAsync()
    {
        // Core.Initialize and the LibVLC constructor run on a worker thread so the window stays
        // responsive while native libraries load.
        var createdVlc = await Task.Run(() => { Core.Initialize(); return new LibVLC("--no-video-title-show", "--no-osd", "--no-stats", "--no-snapshot-preview", "--no-sub-autodetect-file", "--drop-late-frames", "--skip-frames", "--quiet"); });
        // The window may have started closing during the await; the new instance is released at
        // once instead of being attached to a window that is going away.
        if (closing) { createdVlc.Dispose(); return; }
        vlc = createdVlc;
        player = new(createdVlc) { Volume = vm.Settings.Volume, EnableHardwareDecoding = vm.Settings.HardwareDecoding };
        // VLC raises events off the UI thread, so every handler marshals through Dispatcher.
        // Playing cancels any pending retry and sets the keep-awake request.
        player.Playing += (_, _) => Dispatcher.BeginInvoke(() => { if (closing) return; recovery.Stop(); vm.StatusMessage = $"Reprodukcija: {vm.PlayingChannel?.Name}"; SetThreadExecutionState(0x80000003); });
        player.Buffering += (_, e) => Dispatcher.BeginInvoke(() => { if (!closing && e.Cache < 100) vm.StatusMessage = $"Učitavanje streama {e.Cache:0}%"; });
        player.EncounteredError += (_, _) => Dispatcher.BeginInvoke(OnStreamError);
        // Only channels of type "tv" are treated as dropped streams and retried when they end; any
        // other end clears the keep-awake request.
        player.EndReached += (_, _) => Dispatcher.BeginInvoke(() => { if (vm.PlayingChannel?.Type == "tv" && !closing && currentUrl is not null && recoveryAttempts < 3) { recovery.Start(); } else { SetThreadExecutionState(0x80000000); } });
        VideoView.MediaPlayer = player;
        // The overlay is the VideoView's content, which keeps fullscreen controls visible above
        // the video surface; it stays collapsed until fullscreen.
        overlay = new PlayerOverlay(player, vm) { Visibility = Visibility.Collapsed };
        overlay.ExitRequested += (_, _) => ExitFullscreen();
        VideoView.Content = overlay;
    }

    /// <summary>
    /// Runs for each player error. Trace with hardware decoding on: the first error switches to
    /// software and resets the count; ticks then raise the count to 1, 2 and 3, and the error after
    /// the third restart gives up.
    /// </summary>
    private void OnStreamError()
    {
        if (closing || currentUrl is null) return;
        if (vm.Settings.HardwareDecoding && !hardwareFallback)
        {
            hardwareFallback = true;
            recoveryAttempts = 0;
            vm.StatusMessage = "Hardversko dekodiranje nije uspjelo. Pokušavam softverski…";
            recovery.Start();
            return;
        }
        vm.StatusMessage = recoveryAttempts < 3 ? "Veza je prekinuta. Pokušavam ponovo…"
            : "Stream nije dostupan. Pokušajte drugi kanal ili osvježite listu.";
        // Once the retries are spent, the keep-awake request set on Playing is cleared.
        if (recoveryAttempts < 3) recovery.Start(); else SetThreadExecutionState(0x80000000);
    }

    /// <summary>
    /// An async void event handler, so any exception must be caught here; the captured version
    /// detects requests that were replaced while the player was being created.
    /// </summary>
    private async void OnPlay(object? sender, string? url)
    {
        var version = ++playVersion;
        recovery.Stop();
        recoveryAttempts = 0;
        hardwareFallback = false;
        currentUrl = url;
        // A null address is a stop request: playback ends, the keep-awake request is cleared and
        // no player is created.
        if (url is null)
        {
            player?.Stop();
            SetThreadExecutionState(0x80000000);
            vm.StatusMessage = "Reprodukcija zaustavljena.";
            return;
        }

        try
        {
            vm.StatusMessage = "Priprema playera…";
            await EnsurePlayerAsync();
            // Stops if the window closed, a newer request arrived, or initialization was abandoned
            // during closing.
            if (closing || version != playVersion || player is null) return;
            VideoView.Visibility = Visibility.Visible;
            ClipVideoOutput();
            StartStream(url);
        }
        catch (Exception ex)
        {
            // Lets the next play request try to initialize again instead of awaiting the same
            // failed task.
            initializePlayer = null;
            vm.StatusMessage = "Player nije pokrenut: " + ex.Message;
        }
    }

    /// <summary>
    /// Builds a fresh Media for each start, used both by OnPlay and by timer retries; it does
    /// nothing if the player was never created.
    /// </summary>
    private void StartStream(string url)
    {
        if (vlc is null || player is null) return;
        // The player is stopped before the previous media is disposed, so it no longer uses that
        // media.
        player.Stop();
        media?.Dispose();
        var hardware = vm.Settings.HardwareDecoding && !hardwareFallback;
        player.EnableHardwareDecoding = hardware;
        // Neki IPTV serveri vraćaju 403 za default VLC User-Agent. "url|User-Agent=...&Referer=..."
        // omogućava ponašanje koje očekuju legitimni IPTV/VOD izvori bez hardkodiranja pristupa.
        var split = url.Split('|', 2);
        media = new(vlc, split[0], FromType.FromLocation);
        media.AddOption(":http-user-agent=Mozilla/5.0");
        // The buffer setting is kept between 300 and 5000 ms, so 100 becomes 300 and 8000 becomes
        // 5000.
        media.AddOption(":network-caching=" + Math.Clamp(vm.Settings.BufferMs, 300, 5000));
        media.AddOption(":avcodec-hw=" + (hardware ? "any" : "none"));
        if (split.Length == 2) foreach (var header in split[1].Split('&'))
        {
            var pair = header.Split('=', 2);
            // A pair without "=" is skipped instead of producing an empty option.
            if (pair.Length != 2) continue;
            // VLC dozvoljava samo malen skup HTTP opcija; nepoznat parametar presači,
            // da postojeće objave nastave raditi bez hardkodiranja njihovih adresa.
            var option = pair[0].ToLowerInvariant() switch
            {
                "user-agent" or "http-user-agent" => "http-user-agent",
                "referer" or "http-referer" or "http-referrer" => "http-referrer",
                "origin" or "http-origin" => "http-origin",
                "cookie" or "http-cookie" => "http-cookie",
                _ => null
            };
            if (option is not null)
                media.AddOption(":" + option + "=" + System.Net.WebUtility.UrlDecode(pair[1]));
        }
        // Optimizirano za TV, bez ručnog tonemappinga: filter se dodaje samo ako korisnik bira poboljšanje slike.
        if (vm.Settings.VideoProfile != "Normal")
        {
            // Any profile other than "Normal" adds the adjust filter; "Strong" uses the larger
            // values and every other profile uses the milder set.
            bool strong = vm.Settings.VideoProfile == "Strong";
            media.AddOption(":video-filter=adjust");
            media.AddOption(":adjust-saturation=" + (strong ? "5.0" : "2.2"));
            media.AddOption(":adjust-contrast=" + (strong ? "2.0" : "1.45"));
            media.AddOption(":adjust-brightness=" + (strong ? "1.15" : "1.08"));
            media.AddOption(":adjust-gamma=" + (strong ? "1.10" : "1.05"));
        }
        // Play returning false is reported at once; failures after that arrive through
        // EncounteredError.
        if (!player.Play(media)) vm.StatusMessage = "Stream nije moguće pokrenuti.";
    }


    private void OnVideoSurfaceSizeChanged(object sender, SizeChangedEventArgs e) => ClipVideoOutput();

    /// <summary>
    /// A zero size, for example before the first layout pass, removes the clip instead of creating
    /// an empty rectangle.
    /// </summary>
    private void ClipVideoOutput()
    {
        // Sprječava da VideoView iscuri preko okvira.
        VideoView.Clip = VideoView.ActualWidth > 0 && VideoView.ActualHeight > 0
            ? new RectangleGeometry(new System.Windows.Rect(0, 0, VideoView.ActualWidth, VideoView.ActualHeight))
            : null;
    }
    private void OnVideoViewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2) ToggleFullscreen();
    }

    private void OnFullscreenClick(object sender, RoutedEventArgs e) => ToggleFullscreen();

    /// <summary>
    /// Fullscreen needs a running stream and the overlay, both of which exist only after a
    /// successful play request.
    /// </summary>
    private void ToggleFullscreen()
    {
        if (isFullscreen)
        {
            ExitFullscreen();
            return;
        }
        if (player is null || currentUrl is null || overlay is null)
        {
            vm.StatusMessage = "Prvo pokrenite kanal.";
            return;
        }

        savedWindowState = WindowState;
        savedWindowStyle = WindowStyle;
        savedResizeMode = ResizeMode;
        savedMinWidth = MinWidth;
        savedMinHeight = MinHeight;
        // The flag is set before the changes so that the catch path, through ExitFullscreen,
        // restores the values saved above.
        isFullscreen = true;
        try
        {
            MinWidth = MinHeight = 0;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // Switching to Normal before Maximized makes an already maximized window maximize
            // again with the borderless style.
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
            foreach (var element in new FrameworkElement[] { AppHeader, AppFooter, ListsPanel, CountriesPanel, ChannelsPanel, PlayerHeading, PreviewControls })
                element.Visibility = Visibility.Collapsed;
            HeaderRow.Height = FooterRow.Height = new GridLength(0);
            BrowsingLayout.Margin = new(0);
            PlayerPanel.Margin = new(0);
            Grid.SetColumn(PlayerPanel, 0);
            Grid.SetColumnSpan(PlayerPanel, 4);
            VideoBorder.BorderThickness = new(0);
            VideoBorder.CornerRadius = new(0);
            overlay.Visibility = Visibility.Visible;
            // The layout is updated first so that the clip uses the new fullscreen size of the
            // video surface.
            UpdateLayout();
            ClipVideoOutput();
            overlay.ActivateControls();
        }
        catch (Exception ex)
        {
            ExitFullscreen();
            vm.StatusMessage = "Cijeli ekran nije uspio, vraćam glavni prikaz: " + ex.Message;
        }
    }

    /// <summary>
    /// Puts back the fixed browsing margins and the saved window settings; the call has no effect
    /// when not in fullscreen, so Escape can call it at any time.
    /// </summary>
    private void ExitFullscreen()
    {
        if (!isFullscreen) return;
        isFullscreen = false;
        if (overlay is not null) overlay.Visibility = Visibility.Collapsed;
        foreach (var element in new FrameworkElement[] { AppHeader, AppFooter, ListsPanel, CountriesPanel, ChannelsPanel, PlayerHeading, PreviewControls })
            element.Visibility = Visibility.Visible;
        HeaderRow.Height = FooterRow.Height = GridLength.Auto;
        BrowsingLayout.Margin = new(10, 10, 10, 6);
        PlayerPanel.Margin = new(12, 8, 4, 4);
        Grid.SetColumn(PlayerPanel, 3);
        Grid.SetColumnSpan(PlayerPanel, 1);
        VideoBorder.BorderThickness = new(1);
        VideoBorder.CornerRadius = new(10);
        // Style and resize mode are restored while the window is Normal, and the saved state is
        // applied last so a maximized window maximizes with its original frame.
        WindowState = WindowState.Normal;
        WindowStyle = savedWindowStyle;
        ResizeMode = savedResizeMode;
        MinWidth = savedMinWidth;
        MinHeight = savedMinHeight;
        WindowState = savedWindowState;
        Cursor = Cursors.Arrow;
        Activate();
        UpdateLayout();
        ClipVideoOutput();
    }

    private void OnKeys(object sender, KeyEventArgs e)
    {
        // Slova u pretrazi ne smiju pokrenuti prečice za player.
        if (e.OriginalSource is TextBox or PasswordBox) return;
        if (e.Key == Key.F11) { ToggleFullscreen(); e.Handled = true; }
        // Space goes through the same logic as the pause button, so it can also start the selected
        // channel.
        if (e.Key == Key.Space) { OnPauseClick(this, e); e.Handled = true; }
        // F11 ostaje fullscreen; Esc uvijek vraća normalan prikaz aplikacije.
        if (e.Key == Key.Escape) ExitFullscreen();
    }

    /// <summary>
    /// Every dialog goes through this: the native video surface would otherwise cover it, and the
    /// finally block restores the backdrop and video visibility even if the dialog throws.
    /// </summary>
    private void Modal(Action show)
    {
        var previous = VideoView.Visibility;
        // HwndHost/VideoView uvijek ostaje iznad WPF sadržaja, pa ga skrivamo dok je dijalog otvoren.
        VideoView.Visibility = Visibility.Hidden;
        var tier = RenderTier;
        // Tier 2 blurs the shell, tier 1 only dims it, and tier 0 leaves it unchanged.
        if (tier >= 2) Shell.Effect = new BlurEffect { Radius = 10, RenderingBias = RenderingBias.Performance };
        else if (tier == 1) Shell.Opacity = .45;
        try { show(); }
        finally { Shell.Effect = null; Shell.Opacity = 1; VideoView.Visibility = previous; }
    }

    /// <summary>
    /// Compact mode gives the player column 0.55 star instead of 0.85.
    /// </summary>
    private void ApplyLayout() => PlayerColumn.Width = new(vm.Settings.CompactPlayer ? .55 : .85, GridUnitType.Star);
    private void OnAddPlaylistClick(object s, RoutedEventArgs e) => Modal(() => AppDialogs.AddPlaylist(this, vm));
    private void OnParentalClick(object s, RoutedEventArgs e) => Modal(() => AppDialogs.Parental(this, vm));
    /// <summary>
    /// The layout is reapplied after the dialog closes because it may have changed CompactPlayer.
    /// </summary>
    private void OnSettingsClick(object s, RoutedEventArgs e) { Modal(() => AppDialogs.Settings(this, vm)); ApplyLayout(); }
    private void OnSearchClick(object s, RoutedEventArgs e) { ChannelSearch.Focus(); ChannelSearch.SelectAll(); }
    private void OnFavoritesClick(object s, RoutedEventArgs e) => vm.Navigate("favorites");
    private void OnDeletePlaylistClick(object s, RoutedEventArgs e)
    {
        // A missing selection also fails this check, because IsLocal != true holds for null.
        if (vm.SelectedPlaylist?.IsLocal != true) { vm.StatusMessage = "Odaberite vlastitu listu za uklanjanje."; return; }
        Modal(() => { if (MessageBox.Show(this, "Ukloniti odabranu vlastitu listu?", "Vaše liste", MessageBoxButton.YesNo) == MessageBoxResult.Yes) _ = vm.RemoveSelectedPlaylistAsync(); });
    }
    private void OnChannelDoubleClick(object s, MouseButtonEventArgs e)
    {
        // Dupli klik na omotač kartice ne smije zaobići komandu za zaključani kanal.
        if (e.OriginalSource is DependencyObject source && FindAncestor<Button>(source) is null)
            vm.PlaySelectedCommand.Execute(null);
    }


    /// <summary>
    /// Walks the visual tree upward starting at d itself, so the element that was clicked counts if
    /// it is a T; it returns null at the root.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject d) where T : DependencyObject
    {
        while (d is not null)
        {
            if (d is T result) return result;
            d = VisualTreeHelper.GetParent(d);
        }
        return null;
    }

    /// <summary>
    /// Pauses while playing, resumes when a media and address are loaded, and otherwise asks the
    /// view model to play the selected channel.
    /// </summary>
    private void OnPauseClick(object s, RoutedEventArgs e)
    {
        if (player?.IsPlaying == true) player.Pause();
        else if (player?.Media is not null && currentUrl is not null) player.Play();
        else vm.PlaySelectedCommand.Execute(null);
    }
    private void OnMuteClick(object s, RoutedEventArgs e) { if (player is not null) player.Mute = !player.Mute; }
    /// <summary>
    /// The volume is also written to settings, which the Closing handler saves.
    /// </summary>
    private void OnVolumeChanged(object s, RoutedPropertyChangedEventArgs<double> e) { if (player is not null) player.Volume = (int)e.NewValue; if (vm is not null) vm.Settings.Volume = (int)e.NewValue; }

    /// <summary>
    /// Runs after the Closing handler has already stopped playback and saved settings.
    /// </summary>
    private void OnClosed(object? s, EventArgs e)
    {
        // Prvo isključimo VideoView, pa tek onda oslobađamo VLC.
        closing = true;
        // Invalidates any OnPlay still waiting for initialization so it cannot start a stream on
        // disposed objects.
        playVersion++;
        recovery.Stop();
        vm.StopCatalogWatch();
        vm.PlayRequested -= OnPlay;
        player?.Stop();
        VideoView.MediaPlayer = null;
        VideoView.Content = null;
        VideoView.Dispose();
        media?.Dispose();
        player?.Dispose();
        vlc?.Dispose();
        // Clears the keep-awake request in case the window closed during playback.
        SetThreadExecutionState(0x80000000);
    }
}
