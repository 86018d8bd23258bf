using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using GarneZo.Launcher.Core;

namespace GarneZo.Launcher;

public partial class MainWindow : Window
{
    // The character panel's rows, one per character.
    private sealed record CharacterRow(
        string Name,
        string ClassName,
        ImageSource? Portrait,
        string Line,
        string Power,
        string Spoken,
        string? Detail,
        string Region,
        string? RealmName,
        Visibility RegionVisibility)
    {
        /// <summary>
        /// Builds a row from a panel character. The spoken text joins every line that has
        /// content, and the detail holds region and last login, null when neither is known.
        /// </summary>
        public static CharacterRow Of(PanelCharacter c)
        {
            var className = Loc.ClassName(c.ClassId);
            var line = Loc.F("panel.line", className, Loc.Term("level"), c.Level)
                + (c.Clan != null ? " · " + c.Clan : "");
            // "N0" gives digit grouping and no decimals in the user's culture, e.g. 1234567
            // becomes "1,234,567" in en-US.
            var power = Loc.Term("power_score") + " " + c.CombatPoint.ToString("N0", CultureInfo.CurrentCulture);
            // Realm is appended only when a region exists, so a realm with no region is never
            // shown.
            var region = c.Region.Length == 0
                ? null
                : RegionName(c.Region) + (c.Realm.Length > 0 ? " · " + c.Realm : "");
            var lastLogin = c.LastLogin is { } login
                ? Loc.F("panel.lastlogin", login.ToLocalTime().ToString("g", CultureInfo.CurrentCulture))
                : null;
            // Empty parts are dropped so no stray separators appear. With no region and no login,
            // the join gives "", which the constructor turns into a null Detail.
            var detail = string.Join("\n", new[] { region, lastLogin }.Where(s => !string.IsNullOrEmpty(s)));
            // Accessible text in reading order. For example, a character with no region reads
            // "Name, line, power, last login".
            var spoken = string.Join(", ", new[] { c.Name, region, line, power, lastLogin }.Where(s => !string.IsNullOrEmpty(s)));

            return new CharacterRow(
                c.Name,
                className,
                Art.Image(ClassPortrait.Relative(c.ClassId), 96),
                line,
                power,
                spoken,
                detail.Length > 0 ? detail : null,
                c.Region,
                region,
                Shown(c.Region.Length > 0));
        }
    }

    // A region's row in the status card: its name, and a dot carrying its state.
    private sealed record RegionStatusRow(string Text, Brush Dot);

    // One news item. Date and Tag may be empty and Link is null unless the item points
    // somewhere; the Visibility properties let the template collapse what is missing.
    private sealed record NewsRow(
        string Title,
        string Body,
        string Date,
        string Tag,
        Uri? Link)
    {
        public Visibility DateVisibility => Date.Length != 0 ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Tag is tested for null as well as empty, unlike Date, so a null Tag collapses instead of
        /// throwing.
        /// </summary>
        public Visibility TagVisibility => !string.IsNullOrEmpty(Tag) ? Visibility.Visible : Visibility.Collapsed;
        public Visibility LinkVisibility => Link != null ? Visibility.Visible : Visibility.Collapsed;
        public System.Windows.Input.Cursor Cursor => Link != null ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow;
    }

    // One class-panel entry.
    private sealed record ClassRow(string Name, ImageSource? Emblem);
}

/// <summary>
/// Inverts a boolean; anything that is not true reads as false.
/// </summary>
public sealed class NotConverter : System.Windows.Data.IValueConverter
{
    public static readonly NotConverter Instance = new();

    /// <summary>
    /// Non-bool and null inputs count as false, so they convert to true. ConvertBack uses the same
    /// inversion, which lets two-way bindings round-trip.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        !(value is bool flag && flag);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        !(value is bool flag && flag);
}

/// <summary>
/// The launcher's tray icon: a NotifyIcon over the app's own icon, with the two commands
/// the launcher offers on it. The loaded icon is owned and disposed here.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly System.Windows.Forms.NotifyIcon _icon;
    private readonly System.Windows.Forms.ToolStripMenuItem _show;
    private readonly System.Windows.Forms.ToolStripMenuItem _exit;
    private System.Drawing.Icon? _image;
    private bool _disposed;

    public TrayIcon(Action show, Action exit)
    {
        _show = new System.Windows.Forms.ToolStripMenuItem("", null, (_, _) => show());
        _exit = new System.Windows.Forms.ToolStripMenuItem("", null, (_, _) => exit());
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.AddRange([_show, new System.Windows.Forms.ToolStripSeparator(), _exit]);
        _image = LoadIcon();
        // Starts hidden; the owner chooses when to show it through Visible.
        _icon = new System.Windows.Forms.NotifyIcon
        {
            Icon = _image ?? System.Drawing.SystemIcons.Application,
            Text = "GarneZo",
            ContextMenuStrip = menu,
            Visible = false,
        };
        // A left double-click brings the launcher back.
        _icon.MouseDoubleClick += (_, e) =>
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                show();
            }
        };
        RefreshTexts();
        // Paired with the unsubscribe in Dispose; without that, the language service would keep
        // this tray icon reachable and keep rewriting disposed menu items.
        Loc.Instance.PropertyChanged += OnLanguageChanged;
    }

    /// <summary>
    /// A disposed icon ignores it.
    /// </summary>
    public bool Visible
    {
        // After Dispose this reports false and ignores writes, so it never touches the disposed
        // NotifyIcon.
        get => !_disposed && _icon.Visible;
        set
        {
            if (!_disposed)
            {
                _icon.Visible = value;
            }
        }
    }

    private void OnLanguageChanged(object? sender, PropertyChangedEventArgs e) => RefreshTexts();

    private void RefreshTexts()
    {
        _show.Text = Loc.T("tray.show");
        _exit.Text = Loc.T("tray.exit");
    }

    private static System.Drawing.Icon? LoadIcon()
    {
        try
        {
            // A resource that cannot be found comes back null here rather than throwing, so both
            // null and the caught exceptions end in the fallback.
            if (System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/assets/garnezo.ico")) is { } resource)
            {
                using (var stream = resource.Stream)
                {
                    // Asks for the small-icon size so the notification area gets the matching
                    // frame from the .ico (for example 16x16 at 100% scaling) instead of a scaled
                    // larger one.
                    return new System.Drawing.Icon(stream, System.Windows.Forms.SystemInformation.SmallIconSize);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ArgumentException)
        {
            // Absent resource or unreadable stream; the notification area shows the
            // generic application icon instead.
        }

        return null;
    }

    public void Dispose()
    {
        // Dispose may run more than once; the flag keeps the handler removal and the disposals to
        // a single pass.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        Loc.Instance.PropertyChanged -= OnLanguageChanged;
        // Hidden before disposal so the notification area drops the icon at once; otherwise it can
        // linger there until the pointer passes over it.
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
        // Disposed after the NotifyIcon that was showing it. Stays null when loading failed,
        // because the system application icon is shared and is not ours to dispose.
        _image?.Dispose();
        _image = null;
    }
}
