using AplikacijaWindows.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace AplikacijaWindows;

// Kontrole preko videa na cijelom ekranu: naziv kanala, prethodni/sljedeći kanal,
// pauza, zvuk i izlaz. Traka i kursor se skrivaju nakon par sekundi mirovanja.
public sealed class PlayerOverlay : Grid
{
    private readonly Border bar;
    private readonly DispatcherTimer idle = new() { Interval = TimeSpan.FromSeconds(3) };
    private Point lastMouse;

    public event EventHandler? ExitRequested;

    public PlayerOverlay(LibVLCSharp.Shared.MediaPlayer player, MainViewModel vm)
    {
        // Alpha 1, not Transparent: the real VideoView hosts this in a layered window, where
        // pixels of alpha 0 let the mouse through to the video and the overlay never wakes.
        Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
        DataContext = vm;
        var name = new TextBlock { Foreground = Brushes.White, FontSize = 18, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 18, 0) };
        name.SetBinding(TextBlock.TextProperty, new Binding("PlayingChannel.Name"));
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(name);
        void Add(string label, Action click)
        {
            var button = new Button { Content = label, Margin = new Thickness(4, 0, 4, 0), Padding = new Thickness(12, 6, 12, 6) };
            button.Click += (_, _) => click();
            row.Children.Add(button);
        }
        Add("Prethodni kanal", () => vm.PlayAdjacent(-1));
        Add("Pauza / nastavi", () => { if (player.IsPlaying) player.Pause(); else player.Play(); });
        Add("Sljedeći kanal", () => vm.PlayAdjacent(1));
        Add("Zvuk", () => player.Mute = !player.Mute);
        Add("Izađi iz cijelog ekrana", () => ExitRequested?.Invoke(this, EventArgs.Empty));
        bar = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(200, 15, 24, 37)),
            Padding = new Thickness(18, 10, 18, 10),
            VerticalAlignment = VerticalAlignment.Bottom,
            Child = row
        };
        Children.Add(bar);
        // WPF also raises MouseMove when the layout under a still mouse changes (the bar hiding),
        // so only a real move wakes the controls.
        MouseMove += (_, e) => { var position = e.GetPosition(this); if (position != lastMouse) { lastMouse = position; ActivateControls(); } };
        idle.Tick += (_, _) =>
        {
            idle.Stop();
            if (Visibility != Visibility.Visible) return;
            bar.Visibility = Visibility.Collapsed;
            if (Window.GetWindow(this) is { } window) window.Cursor = Cursors.None;
        };
    }

    public void ActivateControls()
    {
        bar.Visibility = Visibility.Visible;
        if (Window.GetWindow(this) is { } window) window.Cursor = Cursors.Arrow;
        idle.Stop();
        idle.Start();
    }
}
