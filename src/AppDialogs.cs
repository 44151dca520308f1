/*
 * Builds modal dialogs entirely in code, each on a window from Create that shares the owner's
 * resources and centres on it. Pin returns true only after ParentalControl.Verify accepts the
 * entered PIN. Parental puts the PIN-change screen behind Pin while protection is on. AddPlaylist
 * binds its fields straight to the view model and closes when the view model reports a saved
 * playlist. Settings copies the edited values into vm.Settings only when Save is clicked, so
 * Cancel leaves them untouched.
 */
using AplikacijaWindows.Services;
using AplikacijaWindows.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AplikacijaWindows;

public static class AppDialogs
{
    /// <summary>
    /// Width stays fixed while SizeToContent.Height lets the height follow the panel. Sharing the
    /// owner's Resources lets the owner's implicit styles apply to the dialog's buttons and boxes.
    /// </summary>
    private static Window Create(Window owner, string title, double width = 480)
    {
        return new Window
        {
            Owner = owner,
            Title = title,
            Width = width,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Background = new SolidColorBrush(Color.FromRgb(15, 24, 37)),
            Foreground = Brushes.White,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 14,
            Resources = owner.Resources,
            ShowInTaskbar = false
        };
    }

    /// <summary>
    /// Serves both as a fixed caption and, created with empty text, as an error or status line
    /// filled in later.
    /// </summary>
    private static TextBlock Label(string text) =>
        new()
        {
            Text = text,
            Margin = new Thickness(0, 12, 0, 5),
            Foreground = Brushes.LightSteelBlue,
            TextWrapping = TextWrapping.Wrap
        };

    /// <summary>
    /// Returns true only when DialogResult was set to true, which happens only after a successful
    /// Verify. Cancel or closing the window yields false.
    /// </summary>
    public static bool Pin(Window owner, ParentalControl parental)
    {
        var dialog = Create(owner, "Roditeljska zaštita", 420);
        var panel = new StackPanel { Margin = new Thickness(26) };
        dialog.Content = panel;
        panel.Children.Add(Label("Ovaj sadržaj je zaštićen. Unesite roditeljski PIN."));
        var pin = new PasswordBox { Padding = new Thickness(10), MaxLength = 12 };
        panel.Children.Add(pin);
        var error = Label("");
        panel.Children.Add(error);
        var ok = new Button { Content = "Otključaj kanal", IsDefault = true };
        ok.Click += (_, _) =>
        {
            // Setting DialogResult closes the modal window. On failure the box is cleared for a
            // new try and the dialog stays open.
            if (parental.Verify(pin.Password)) dialog.DialogResult = true;
            else
            {
                error.Text = "PIN nije ispravan. Nakon 5 pokušaja sačekajte 30 sekundi.";
                pin.Clear();
            }
        };
        panel.Children.Add(ok);
        panel.Children.Add(new Button { Content = "Odustani", IsCancel = true });
        // Focus is moved once the window has loaded, so typing goes straight into the PIN box.
        dialog.Loaded += (_, _) => pin.Focus();
        return dialog.ShowDialog() == true;
    }

    public static void Parental(Window owner, MainViewModel vm)
    {
        // The current PIN is required only when protection is already on. Otherwise the new-PIN
        // screen opens directly.
        if (vm.Parental.Enabled && !Pin(owner, vm.Parental))
            return;
        var dialog = Create(owner, "Roditeljska zaštita", 480);
        var panel = new StackPanel { Margin = new Thickness(26) };
        dialog.Content = panel;
        panel.Children.Add(Label("Postavite PIN za sadržaj označen kao 18+. Za promjenu ili isključivanje zaštite potreban je trenutni PIN."));
        panel.Children.Add(Label("Novi PIN (4–12 cifara)"));
        var pin = new PasswordBox { Padding = new Thickness(10), MaxLength = 12 };
        panel.Children.Add(pin);
        panel.Children.Add(Label("Ponovite PIN"));
        var repeat = new PasswordBox { Padding = new Thickness(10), MaxLength = 12 };
        panel.Children.Add(repeat);
        var error = Label("");
        panel.Children.Add(error);
        var save = new Button { Content = "Sačuvaj PIN", IsDefault = true };
        save.Click += async (_, _) =>
        {
            try
            {
                // A mismatch is thrown so it reaches the same catch as any exception from SetPin,
                // and its message is shown in the error line.
                if (pin.Password != repeat.Password) throw new System.ArgumentException("PIN kodovi nisu jednaki.");
                vm.Parental.SetPin(pin.Password);
                // Playback is stopped and settings are saved before closing. The dialog closes
                // only after the save finishes.
                vm.StopCommand.Execute(null);
                await vm.SaveSettingsAsync();
                dialog.Close();
            }
            catch (System.Exception ex) { error.Text = ex.Message; }
        };
        panel.Children.Add(save);
        if (vm.Parental.Enabled)
        {
            // The disable button exists only while protection is enabled.
            var disable = new Button { Content = "Isključi roditeljsku zaštitu" };
            disable.Click += async (_, _) => { vm.Parental.Clear(); await vm.SaveSettingsAsync(); dialog.Close(); };
            panel.Children.Add(disable);
        }
        panel.Children.Add(new Button { Content = "Odustani", IsCancel = true });
        dialog.ShowDialog();
    }

    public static void AddPlaylist(Window owner, MainViewModel vm)
    {
        var dialog = Create(owner, "Dodaj svoju listu", 540);
        // The string bindings below resolve against the view model through this DataContext.
        dialog.DataContext = vm;
        var panel = new StackPanel { Margin = new Thickness(26) };
        dialog.Content = panel;
        panel.Children.Add(new TextBlock
        {
            Text = "Vaša televizija. Vaša lista.",
            FontSize = 23,
            FontWeight = FontWeights.SemiBold
        });
        panel.Children.Add(Label("Unesite M3U adresu ili adresu MAC portala. Lista se čuva na ovom računaru."));

        // Adds a caption and a TextBox bound to the named property. The PropertyChanged trigger
        // matters because pressing Enter on the default button does not move focus, so a LostFocus
        // update would leave the view model holding stale text.
        void Field(string label, string binding)
        {
            panel.Children.Add(Label(label));
            var box = new TextBox();
            box.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding(binding) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
            panel.Children.Add(box);
        }

        Field("Naziv liste", nameof(MainViewModel.CustomPlaylistName));
        var macToggle = new CheckBox { Content = "MAC / Stalker portal", Foreground = Brushes.White };
        // IsChecked binds two-way by default, so ticking the box updates IsMacSourceSelected
        // directly.
        macToggle.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding(nameof(MainViewModel.IsMacSourceSelected)));
        panel.Children.Add(macToggle);
        Field("Adresa (https://…)", nameof(MainViewModel.CustomPlaylistUrl));
        Field("MAC adrese — samo za MAC portal, odvojene zarezom", nameof(MainViewModel.CustomMacAddresses));
        var message = Label("");
        // Shows the view model's StatusMessage, so feedback from the save command appears inside
        // the dialog.
        message.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(MainViewModel.StatusMessage)));
        panel.Children.Add(message);
        // Saving goes through the view model's command. The dialog closes only when PlaylistSaved
        // is raised.
        var save = new Button { Content = "Sačuvaj i otvori listu", Command = vm.AddCustomPlaylistCommand, IsDefault = true };
        panel.Children.Add(save);
        panel.Children.Add(new Button { Content = "Odustani", IsCancel = true });

        void Saved(object s, System.EventArgs e) { dialog.Close(); }
        // The handler is removed in finally so later saves do not call Close on this dialog after
        // it has gone.
        vm.PlaylistSaved += Saved;
        try { dialog.ShowDialog(); }
        finally { vm.PlaylistSaved -= Saved; }
    }

    public static void Settings(Window owner, MainViewModel vm)
    {
        var dialog = Create(owner, "Postavke playera", 480);
        var panel = new StackPanel { Margin = new Thickness(26) };
        dialog.Content = panel;
        panel.Children.Add(Label("Profil slike"));
        // A profile that is not one of these three strings leaves nothing selected, and saving
        // then stores "Normal".
        var profile = new ComboBox { ItemsSource = new[] { "Normal", "Vivid", "Strong" }, SelectedItem = vm.Settings.VideoProfile, Padding = new Thickness(8) };
        panel.Children.Add(profile);
        panel.Children.Add(Label("Mrežni buffer (milisekunde). Veća vrijednost pomaže nestabilnim vezama."));
        // Selection matches the boxed int by value. A stored 1000 shows an empty box and is saved
        // as 800.
        var buffer = new ComboBox { ItemsSource = new[] { 300, 500, 800, 1200, 2000, 3000 }, SelectedItem = vm.Settings.BufferMs, Padding = new Thickness(8) };
        panel.Children.Add(buffer);
        var hardware = new CheckBox { Content = "Hardversko dekodiranje", IsChecked = vm.Settings.HardwareDecoding, Foreground = Brushes.White, Margin = new Thickness(0, 18, 0, 10) };
        panel.Children.Add(hardware);
        panel.Children.Add(Label("Na starijim računarima hardversko dekodiranje može rušiti sliku. Ako kanal ne krene, aplikacija automatski pokuša softverski."));
        var compact = new CheckBox { Content = "Smanji desni panel playera", IsChecked = vm.Settings.CompactPlayer, Foreground = Brushes.White, Margin = new Thickness(0, 6, 0, 10) };
        panel.Children.Add(compact);
        panel.Children.Add(Label("Profil i buffer primjenjuju se pri sljedećem pokretanju kanala. F11 otvara player preko cijelog ekrana."));
        var save = new Button { Content = "Sačuvaj", IsDefault = true };
        save.Click += async (_, _) =>
        {
            vm.Settings.VideoProfile = profile.SelectedItem as string ?? "Normal";
            vm.Settings.BufferMs = buffer.SelectedItem is int value ? value : 800;
            // IsChecked is nullable bool, so comparing with true maps null to false.
            vm.Settings.HardwareDecoding = hardware.IsChecked == true;
            vm.Settings.CompactPlayer = compact.IsChecked == true;
            // The dialog closes only after the settings have been persisted.
            await vm.SaveSettingsAsync();
            dialog.Close();
        };
        panel.Children.Add(save);
        panel.Children.Add(new Button { Content = "Odustani", IsCancel = true });
        dialog.ShowDialog();
    }
}
