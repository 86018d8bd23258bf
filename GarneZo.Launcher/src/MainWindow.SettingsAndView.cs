using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using GarneZo.Launcher.Core;

namespace GarneZo.Launcher;

public partial class MainWindow : Window
{
    private void OnLanguageMenuKey(object sender, KeyEventArgs e)
    {
        var items = LangMenu.Children.OfType<RadioButton>().ToList();
        if (items.Count == 0) return;
        // A negative index means focus is outside the menu; arrow keys then start from the first
        // or last item.
        int focused = items.FindIndex(item => item.IsKeyboardFocusWithin);
        int? next = e.Key switch
        {
            Key.Down or Key.Right => focused < 0 ? 0 : (focused + 1) % items.Count,
            Key.Up or Key.Left => focused < 0 ? items.Count - 1 : (focused - 1 + items.Count) % items.Count,
            Key.Home => 0,
            Key.End => items.Count - 1,
            _ => null
        };
        if (e.Key == Key.Escape)
        {
            CloseLanguageMenu();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Enter && focused >= 0)
        {
            // Enter on the item that is already checked only closes the menu, because checking it
            // again would raise no event.
            if (items[focused].IsChecked == true) CloseLanguageMenu();
            else items[focused].IsChecked = true;
            e.Handled = true;
            return;
        }
        if (next is { } index)
        {
            Keyboard.Focus(items[index]);
            e.Handled = true;
        }
    }

    private void OnLanguagePicked(object sender, RoutedEventArgs e)
    {
        CloseLanguageMenu();
        // Picking the current language is ignored so no save or repaint happens for an unchanged
        // value.
        if (sender is not RadioButton { Tag: string code } || code == _settings.Language) return;
        var pick = _settings.PickLanguage(code, SettingsPath);
        // A null pick means nothing changed, so the UI is left alone.
        if (pick is null) return;
        _settings = pick.Settings;
        ApplyLanguage(code);
        UpdatePresence();
        foreach (var item in LangChoices.Children.OfType<RadioButton>())
            item.IsChecked = item.Tag as string == code;
        // The language is applied even when saving failed; the user is told the settings file is
        // read-only.
        if (pick.SaveError is { } failure)
        {
            Log.Write("settings", failure);
            SettingsMessage.Foreground = Danger;
            SettingsMessage.Text = Loc.T("play.err.readonly");
            PlayMessage.Text = Loc.T("play.err.readonly");
        }
    }

    private async void OnSaveSettings(object sender, RoutedEventArgs e)
    {
        // The update check flag is not on the form, so it carries over from the current settings.
        var edited = new LauncherSettings
        {
            CheckUpdatesOnStart = _settings.CheckUpdatesOnStart,
            MinimizeToTrayOnPlay = TrayCheckBox.IsChecked == true,
            DiscordRichPresence = DiscordCheckBox.IsChecked == true,
            Language = SelectedCode(LangChoices, _settings.Language),
            GameLanguage = SelectedCode(GameLangChoices, _settings.GameLanguage),
            ResX = int.TryParse(ResXBox.Text, out var rx) ? rx : 0,
            ResY = int.TryParse(ResYBox.Text, out var ry) ? ry : 0
        };
        var issues = edited.Validate();
        if (issues.Count > 0)
        {
            SettingsMessage.Foreground = Danger;
            // Both resolution fields map to one label, so Distinct keeps it from being listed
            // twice.
            SettingsMessage.Text = Loc.F("set.invalid", string.Join(", ", issues.Select(FieldName).Distinct()));
            return;
        }
        try
        {
            edited.Save(SettingsPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Write("settings", ex);
            SettingsMessage.Foreground = Danger;
            SettingsMessage.Text = Loc.T("play.err.readonly");
            return;
        }
        // Settings are replaced only after a successful save, so a failed write keeps the
        // in-memory state matching the file.
        _settings = edited;
        ApplyLanguage(edited.Language);
        UpdatePresence();
        SettingsMessage.Foreground = OkBrush;
        SettingsMessage.Text = Loc.T("set.saved");
        // Re-run the safety checks so the gate reflects the saved settings.
        await RunSafetyChecksAsync();
    }

    private void OnResetSettings(object sender, RoutedEventArgs e)
    {
        // Reset keeps the interface language so the form does not switch language under the user;
        // only the form shows the defaults, and they are not in force or saved until Save.
        FillSettingsForm(new LauncherSettings { Language = _settings.Language });
        SettingsMessage.Text = "";
    }

    private static string FieldName(string field) => field switch
    {
        "ResX" or "ResY" => Loc.T("set.res"),
        "Language" => Loc.T("set.lang"),
        "GameLanguage" => Loc.T("set.gamelang"),
        _ => field
    };

    private void RefreshTexts()
    {
        // Snapshot the game's process ids once for this whole repaint, so every
        // status chip it serves reads the same list.
        bool snapshot = _gameIdsSnapshot is null;
        if (snapshot) _gameIdsSnapshot = GameLauncher.GameProcessIds();
        try { RefreshTextsNow(); }
        finally { if (snapshot) _gameIdsSnapshot = null; }
    }

    private void RefreshTextsNow()
    {
        LangChipText.Text = Loc.LanguageName(Loc.Instance.Language);
        ClassStrip.ItemsSource = Enumerable.Range(1, 8)
            .Select(id => new ClassRow(Loc.ClassName(id), Art.Emblem(id))).ToArray();
        // The ready message shows only after the safety check has reported, passed, no update is
        // running and no install message applies; a login error clears it.
        if (_safetyMessage.Length > 0 && _safetyOk && !_updating && InstallMessage() is null)
            PlayMessage.Text = _loginError is null ? ReadyMessage() : "";
        // A gate message takes priority over the ready message unless an update or launch is in
        // progress.
        if (!_updating && !_launching && GateMessage() is { } gate) PlayMessage.Text = gate;
        RefreshPlayButton();
        RefreshNews();
        RefreshChips();
        RefreshAccountUi();
        RenderLoginError();
    }

    private void RefreshPlayButton()
    {
        // Restart is offered only when an update is ready to restart and the restart was blocked.
        bool restart = _updateState == UpdateGateState.Restart && _restartBlocked;
        RetryButton.Visibility = !_updating && (restart ||
            _updateState is UpdateGateState.Offline or UpdateGateState.Refused
                or UpdateGateState.Failed or UpdateGateState.Paused)
            ? Visibility.Visible : Visibility.Collapsed;
        RestartButton.Visibility = restart ? Visibility.Visible : Visibility.Collapsed;
    }

    // The client chip reads the managed-client plan: absent until a plan exists, then
    // either the client is on disk or a download is on its way.
    private ClientStatus ClientState()
    {
        // A plan that knows about the client wins; otherwise the game folder on disk decides.
        if (_plan is { HasClient: true } plan) return plan.Client;
        return ClientRules.IsInstall(GameRoot) ? ClientStatus.Ready : ClientStatus.NeedsInstall;
    }

    private void RefreshChips()
    {
        (ClientChip.Text, ClientDot.Fill) = ClientState() switch
        {
            ClientStatus.NeedsInstall => (Loc.T("chip.notinstalled"), Danger),
            ClientStatus.NeedsUpdate => (Loc.T("chip.outdated"), Amber),
            _ => (Loc.T("chip.ok"), OkBrush)
        };
        // An empty safety message means the check has not reported yet.
        if (_safetyMessage.Length == 0)
        {
            SafetyChip.Text = Loc.T("chip.checking");
            SafetyDot.Fill = PaperFaint;
        }
        else
        {
            SafetyChip.Text = _safetyOk ? Loc.T("chip.ok") : Loc.T("chip.blocked");
            SafetyDot.Fill = _safetyOk ? OkBrush : Danger;
        }
        (UpdateChip.Text, UpdateDot.Fill) = _updateState switch
        {
            UpdateGateState.UpToDate => (Loc.T("chip.uptodate"), OkBrush),
            UpdateGateState.Pending or UpdateGateState.Downloading or
                UpdateGateState.Failed or UpdateGateState.Paused =>
                (Loc.F("chip.pending", _pendingCount), Gold),
            UpdateGateState.Restart => (Loc.T("chip.restart"), Amber),
            UpdateGateState.Offline => (Loc.T("chip.offline"), PaperFaint),
            UpdateGateState.Refused or UpdateGateState.Folder =>
                (Loc.T("chip.refused"), Danger),
            _ => (Loc.T("chip.checking"), PaperFaint)
        };
        (DownloadChip.Text, DownloadDot.Fill) = StatusView(_downloadStatus);
        (GameStatusText.Text, GameDot.Fill) = StatusView(_gameStatus);

        // One row per front, drawn only when there is more than one front to compare;
        // a single region keeps the compact DOWNLOAD | REALM pair.
        bool more = _regionStatus.Count > 1;
        RegionStatusList.ItemsSource = more
            ? _regionStatus.Select(r =>
            {
                var (text, color) = r.Front.Maintenance
                    ? (Loc.T("chip.maintenance"), Amber)
                    : StatusView(r.Status);
                return new RegionStatusRow(RegionName(r.Front.Key) + " · " + text, color);
            }).ToArray()
            : null;
        RegionStatusList.Visibility = more ? Visibility.Visible : Visibility.Collapsed;
        GameStatusLine.Visibility = more ? Visibility.Collapsed : Visibility.Visible;
        RealmSub.Visibility = more || string.IsNullOrEmpty(RealmSub.Text)
            ? Visibility.Collapsed : Visibility.Visible;
    }

    private (string Text, Brush Color) StatusView(ServiceStatus? status)
    {
        if (status is null) return (Loc.T("chip.checking"), PaperFaint);
        if (!status.Online) return (Loc.T("chip.offline"), Danger);
        // A missing latency is shown as 0.
        string text = Loc.F("chip.online", status.LatencyMs ?? 0);
        return (text, status.Level switch
        {
            StatusLevel.Good => OkBrush,
            StatusLevel.Fair => Amber,
            _ => Danger
        });
    }

    /// <summary>
    /// Brushes are looked up on each use so theme resource changes are picked up.
    /// </summary>
    private Brush OkBrush => (Brush)FindResource("Ok");
    private Brush Gold => (Brush)FindResource("Gold");
    private Brush Amber => (Brush)FindResource("Amber");
    private Brush Danger => (Brush)FindResource("Danger");
    private Brush PaperFaint => (Brush)FindResource("PaperFaint");

    /// <summary>
    /// Example: 1536 gives "2 KB", 5 242 880 gives "5.0 MB"; values below 1024, including
    /// negatives, show as bytes.
    /// </summary>
    internal static string FormatBytes(long b) => b switch
    {
        >= 1L << 30 => $"{b / (1024.0 * 1024 * 1024):0.0} GB",
        >= 1L << 20 => $"{b / (1024.0 * 1024):0.0} MB",
        >= 1L << 10 => $"{b / 1024.0:0} KB",
        _ => $"{b} B"
    };

    private void OnNav(object sender, RoutedEventArgs e)
    {
        // InitializeComponent's InitializeCheckedStates can fire Checked during
        // registration, before the named fields below have been assigned.
        if (!IsInitialized || HomePage is null) return;
        // Any other sender falls back to the home page.
        var page = sender == NavUpdates ? UpdatesPage :
                   sender == NavSettings ? SettingsPage : HomePage;
        foreach (FrameworkElement p in new[] { HomePage, UpdatesPage, SettingsPage })
            p.Visibility = p == page ? Visibility.Visible : Visibility.Collapsed;
        // The backdrop follows the page that was just made visible, so visibility must be set
        // first.
        ShowArt(CurrentArt);
        Reveal(page, 0, 10);
    }

    // Each page shows its own backdrop; the home page shows the reel's current plate.
    private string CurrentArt =>
        UpdatesPage.Visibility == Visibility.Visible ? RemoteArt.UpdatesKeyArt
        : SettingsPage.Visibility == Visibility.Visible ? RemoteArt.SettingsKeyArt
        : HomeArt;

    // The width to decode at: the window's pixel width with 20% headroom,
    // rounded up to 64 px steps.
    private int ArtDecodeWidth
    {
        get
        {
            double scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
            // Example: a 1000 px wide window at 150% DPI gives 1000 × 1.5 × 1.2 = 1800, rounded up
            // to 1856, then clamped to 1280..2560. A DPI scale of zero falls back to 1 so the
            // width never collapses to the lower clamp by accident.
            int wanted = (int)Math.Ceiling(Width * (scale > 0 ? scale : 1) * 1.2 / 64) * 64;
            return Math.Clamp(wanted, 1280, 2560);
        }
    }

    private void ShowArt(string relative, bool animate = true, bool wait = false)
    {
        int width = ArtDecodeWidth;
        wait |= App.ScreenshotDir is not null;
        // An image that is not decoded at this width yet is loaded off the UI thread and shown
        // later; screenshot runs always decode in place so the captured frame already carries the
        // backdrop.
        if (!wait && Art.Has(relative) && !Art.IsDecoded(relative, width))
        {
            ShowArtWhenDecodedAsync(relative, width, animate);
            return;
        }
        var to = Art.Background(relative, width);
        // The fallback backdrop never counts as a reel plate, so -1 keeps the reel index from
        // pointing at art that failed to load.
        int keyArt = ReferenceEquals(to, Art.Backdrop)
            ? -1 : Array.IndexOf(RemoteArt.HomeKeyArt, relative);
        // Prefetch runs only when the shown plate changes, so a repaint of the same plate does not
        // start a second prefetch.
        if (keyArt >= 0 && keyArt != _shownReel) PrefetchAfter(keyArt);
        _shownReel = keyArt;
        // A reloaded window can repaint an unchanged panel. Touch the nav tick too,
        // but leave the still panel alone; replacing the source would reset its motion.
        UpdateReelIndex();
        // Already on screen: restarting the crossfade flashes a backdrop the panel
        // meant to keep, and a fast repaint pile-up leaves it part-way visible.
        if (ReferenceEquals(BgImage.Source, to)) return;

        // Stop any running fade on the previous layer before reusing it; a leftover animation
        // would otherwise override the opacity set next.
        BgPrev.BeginAnimation(OpacityProperty, null);
        BgPrev.Opacity = 0;
        // Without animation the old image is dropped at once, so nothing lingers under the new
        // backdrop.
        BgPrev.Source = animate ? BgImage.Source : null;
        // The previous layer copies the current size and position so the outgoing image stays
        // framed as it was while it fades.
        BgPrev.Width = BgImage.Width;
        BgPrev.Height = BgImage.Height;
        Canvas.SetLeft(BgPrev, Canvas.GetLeft(BgImage));
        Canvas.SetTop(BgPrev, Canvas.GetTop(BgImage));
        BgImage.Source = to;
        FrameArt(BgImage, to, ReferenceEquals(to, Art.Backdrop)
            ? null : ArtFocus.GetValueOrDefault(relative, 0.5));
        if (!animate) return;
        // Crossfade: the previous backdrop fades out while the new one fades in.
        var fade = TimeSpan.FromMilliseconds(1600);
        var fadeOut = new DoubleAnimation(1, 0, fade) { EasingFunction = new SineEase() };
        // Each crossfade takes a new token; only the latest fade may clear the previous layer, so
        // an older fade finishing late cannot blank the image a newer fade is still showing.
        int token = ++_fade;
        fadeOut.Completed += (_, _) => { if (token == _fade) BgPrev.Source = null; };
        BgPrev.BeginAnimation(OpacityProperty, fadeOut);
        BgImage.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0, 1, fade) { EasingFunction = new SineEase() });
    }

    private async Task ShowArtWhenDecodedAsync(string relative, int width, bool animate)
    {
        await Art.ImageAsync(relative, width);
        // The page may have changed or the window closed while decoding; showing the image then
        // would put the wrong backdrop on screen.
        if (_closed || CurrentArt != relative) return;
        ShowArt(relative, animate, wait: true);
    }

    /// <summary>Scales, crops, and places an image the way Stretch would on the
    /// canvas, with one extra degree of freedom: the horizontal focus point, so a
    /// portrait plate shows the subject instead of its vertical centre strip.</summary>
    private void FrameArt(Image target, ImageSource? image, double? focus)
    {
        // base.Width is the window width, not the target image's width.
        double width = base.Width, height = base.Height;
        // An image with no usable size just fills the window, which avoids dividing by zero.
        if (image is null || image.Width <= 0 || image.Height <= 0)
        {
            target.Width = width; target.Height = height;
            Canvas.SetLeft(target, 0); Canvas.SetTop(target, 0);
            return;
        }
        // Cover scaling: the larger ratio fills both dimensions, and the overflow is cropped
        // evenly unless a focus point is given.
        double scale = Math.Max(width / image.Width, height / image.Height);
        double w = image.Width * scale, h = image.Height * scale;
        double left = (width - w) / 2;
        if (focus is { } f && w > width)
            // Put the focus point at 68% of the window width, clamped so no
            // edge of the image comes into view.
            left = Math.Clamp(0.68 * width - f * w, width - w, 0);
        target.Width = w; target.Height = h;
        Canvas.SetLeft(target, left);
        Canvas.SetTop(target, (height - h) / 2);
    }

    private static Brush MakeGrain()
    {
        // A seeded random grain tile: half the pixels transparent, the rest a random
        // grey. Drawn once and frozen, so it can be shared across windows.
        var random = new Random(11);
        var pixels = new byte[128 * 128 * 4];
        for (int i = 0; i < pixels.Length; i += 4)
        {
            byte shade = (byte)random.Next(256);
            // Premultiplied format: colour channels must not exceed alpha, so a zero mask also
            // zeroes the shade.
            byte mask = (byte)(random.Next(2) == 0 ? 0 : 255);   // one pixel in two survives
            pixels[i] = (byte)(shade * mask / 255);
            pixels[i + 1] = (byte)(shade * mask / 255);
            pixels[i + 2] = (byte)(shade * mask / 255);
            pixels[i + 3] = mask;
        }
        // The stride is 128 pixels × 4 bytes = 512 bytes per row.
        var source = BitmapSource.Create(128, 128, 96, 96, PixelFormats.Pbgra32, null, pixels, 512);
        source.Freeze();
        var brush = new ImageBrush(source)
        {
            TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 128, 128),
            ViewportUnits = BrushMappingMode.Absolute, Stretch = Stretch.None
        };
        brush.Freeze();
        return brush;
    }


    private void ShowPage(RadioButton nav) => nav.IsChecked = true;

    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so only a press starts the drag.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void OnClose(object sender, RoutedEventArgs e) => Close();

    // Panel entrance: opacity plus a small rise. One preset so the cards
    // arrive as one family, not three independent guesses.
    private static void Reveal(UIElement element, int delayMs, double fromY)
    {
        var slide = new TranslateTransform(0, fromY);
        element.RenderTransform = slide;
        element.Opacity = 0;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var begin = TimeSpan.FromMilliseconds(delayMs);
        element.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(520))
        { BeginTime = begin, EasingFunction = ease });
        slide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(620))
        { BeginTime = begin, EasingFunction = ease });
    }

    // Staggered entrance of the home panels.
    private void PlayIntro()
    {
        Reveal(Kicker, 120, 14);
        Reveal(Hero, 60, 18);
        Reveal(NewsPanel, 260, 0);
    }

    // Motion is off when the user disabled client area animations or the
    // graphics card only reaches rendering tier 0.
    private static bool ReducedMotion =>
        !SystemParameters.ClientAreaAnimation || (RenderCapability.Tier >> 16) == 0;

    // One storyboard for all ambient loops, kept in a field so it can be controlled later.
    private void StartAmbientMotion()
    {
        if (ReducedMotion) return;
        var board = new Storyboard();
        // Ambient loops run at 30 fps to keep the cost of long background motion low.
        Timeline.SetDesiredFrameRate(board, 30);
        void Add(DependencyObject target, string property, DoubleAnimation animation)
        {
            Storyboard.SetTarget(animation, target);
            Storyboard.SetTargetProperty(animation, new PropertyPath(property));
            board.Children.Add(animation);
        }
        Add(BgScale, "ScaleX", new DoubleAnimation(1.06, 1.12, TimeSpan.FromSeconds(26))
        { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
          EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
        Add(BgScale, "ScaleY", new DoubleAnimation(1.06, 1.12, TimeSpan.FromSeconds(26))
        { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
          EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
        Add(BgShift, "X", new DoubleAnimation(-14, 14, TimeSpan.FromSeconds(34))
        { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
          EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
        _ambient = board;
        // The storyboard is controllable so it can be paused or stopped later through the kept
        // field.
        board.Begin(this, isControllable: true);
    }
}
