/*
 * Captures PNG screenshots of the launcher's pages and sign-in card in several languages, and
 * writes a text report on whether the card's contents fit. TakeScreenshotsAsync puts the window
 * into each state by switching language, page and error display. It waits a fixed delay after each
 * switch, then calls SaveShot to render the Root element at the monitor's DPI and CardFit to
 * measure the command bar against the card's first row. The saved accounts and the current
 * language are held in locals and cleared during the run, then put back before the window closes.
 */
using System.Linq;

namespace GarneZo.Launcher;

public partial class MainWindow
{
    private async Task TakeScreenshotsAsync(string dir)
    {
        Directory.CreateDirectory(dir);
        // Jobs are ordered by language, and each language covers home, updates and settings, so
        // nine files such as launcher_home_en.png are taken before the sign-in card states.
        var jobs = new List<(System.Windows.Controls.RadioButton Nav, string Name, string Lang)>();
        foreach (var lang in new[] { "en", "es", "ko" })
        {
            jobs.Add((NavHome, "launcher_home_" + lang, lang));
            jobs.Add((NavUpdates, "launcher_updates_" + lang, lang));
            jobs.Add((NavSettings, "launcher_settings_" + lang, lang));
        }
        var savedLanguage = _settings.Language;
        foreach (var (nav, name, lang) in jobs)
        {
            ApplyLanguage(lang);
            FillSettingsForm();
            ShowPage(nav);
            if (nav == NavHome)
                PlayIntro();
            // The 1.9-second wait lets the page, and the intro on the home page, settle before the
            // frame is captured.
            await Task.Delay(1900);
            SaveShot(Path.Combine(dir, name + ".png"));
        }
        // Hide the saved accounts so the sign-in form shows; they are restored at the end.
        var remembered = _saved;
        var remembered2 = _saved2;
        _saved = null;
        _saved2 = null;
        RefreshAccountUi();

        // Each refusal goes through LoginPlay.Decide and LoginFeedback.KeyFor, so the message
        // shown is the one the real sign-in path would pick.
        var refusals = new (string What, Core.LauncherLoginResult Result)[]
        {
            ("invalid", new(Core.LoginOutcome.InvalidCredentials, null, "", Core.LoginFailure.None)),
            ("maintenance", new(Core.LoginOutcome.Failed, null, "", Core.LoginFailure.Maintenance, Reason: "maintenance")),
            ("network", new(Core.LoginOutcome.Failed, null, "", Core.LoginFailure.Network)),
        };
        // Each state of the sign-in card is checked for fit: the filled form and the
        // refusals in each language, then a long maintenance notice in the languages
        // with the longest text.
        var fit = new List<string>();
        foreach (var lang in new[] { "en", "es", "ko" })
        {
            ApplyLanguage(lang);
            ShowPage(NavHome);
            ClearLoginError();
            LauncherEdit(() => { AccountBox.Text = "player01"; PasswordBox.Password = "hunter22"; });
            await Task.Delay(700);
            SaveShot(Path.Combine(dir, "launcher_login_fields_" + lang + ".png"));
            fit.Add(CardFit("fields_" + lang));

            // Korean takes only the first refusal, while English and Spanish take all three, so
            // this loop adds 4 + 4 + 2 = 10 report lines.
            foreach (var (what, result) in lang == "ko" ? refusals.Take(1) : refusals)
            {
                var step = Core.LoginPlay.Decide(result, protocolKeyRequired: true);
                // When the decided step asks for a reprompt, the password box is emptied as it
                // would be after a real refusal.
                LauncherEdit(() => { if (step.Reprompt) PasswordBox.Clear(); });
                ShowLoginError(Core.LoginFeedback.KeyFor(step));
                await Task.Delay(500);
                SaveShot(Path.Combine(dir, $"launcher_login_error_{what}_{lang}.png"));
                fit.Add(CardFit("error_" + what + "_" + lang));
            }
        }
        // The save error, shown without a notice list.
        ApplyLanguage("es");
        ShowLoginError("play.err.login.save");
        await Task.Delay(500);
        SaveShot(Path.Combine(dir, "launcher_login_error_save_es.png"));
        fit.Add(CardFit("error_save_es"));
        // Long notices keyed by language code are passed with the maintenance message key to check
        // the card at its fullest.
        Dictionary<string, string> notices = new()
        {
            ["th"] = "การบำรุงรักษาเซิร์ฟเวอร์ตามกำหนด: เรากำลังติดตั้งอัปเดตซีซัน 2 พร้อมดันเจียนใหม่ ปรับสมดุลทั้งแปดอาชีพ และแก้ไขตลาดซื้อขาย เซิร์ฟเวอร์จะเปิดอีกครั้งประมาณ 18:00 น. (CET) ขอบคุณที่รอคอย และขออภัยในความไม่สะดวก",
            ["ja"] = "定期メンテナンス中です。シーズン2のアップデートを適用しています。新しいダンジョン、8つの職業すべてのバランス調整、取引所の修正が含まれます。再開は18:00(CET)頃の予定です。ご不便をおかけしますが、しばらくお待ちください。",
            ["es"] = "Mantenimiento programado: aplicamos la actualización de la temporada 2, con mazmorras nuevas, ajustes de equilibrio en las ocho clases y correcciones del mercado. Volvemos a abrir hacia las 18:00 (CET). Gracias por la paciencia.",
        };
        foreach (var lang in new[] { "th", "ja", "es" })
        {
            ApplyLanguage(lang);
            ShowPage(NavHome);
            ShowLoginError("play.err.login.maintenance", notices);
            await Task.Delay(500);
            SaveShot(Path.Combine(dir, "launcher_login_error_worst_" + lang + ".png"));
            // The report line also records the retry button's visibility and the play message text
            // for this state.
            fit.Add(CardFit("error_worst_" + lang) + $" retry={RetryButton.Visibility} play_line=\"{PlayMessage.Text}\"");
        }
        // card_fit.txt gets one line per CardFit call: 10 from the loop above, 1 for the save
        // error and 3 for the notices, 14 in all.
        File.WriteAllLines(Path.Combine(dir, "card_fit.txt"), fit);
        await TakePanelScreenshotsAsync(dir);

        // Restores the accounts and language held at the start, so the next run of the launcher
        // sees them unchanged.
        ClearLoginError();
        _saved = remembered;
        _saved2 = remembered2;
        RefreshAccountUi();
        ApplyLanguage(savedLanguage);
        Close();
    }

    /// <summary>Reports whether the bottom of the command bar's last visible element, plus the
    /// bar's bottom margin, stays within the height of the card's first row.</summary>
    private string CardFit(string shot)
    {
        // Forces a layout pass so ActualHeight and TranslatePoint reflect the error that was just
        // shown.
        UpdateLayout();
        var card = (System.Windows.Controls.Grid)CommandBar.Parent;
        var floor = card.RowDefinitions[0].ActualHeight;
        var bar = (System.Windows.Controls.StackPanel)CommandBar.Content;
        // Last throws if no child of the bar is visible.
        var last = bar.Children.OfType<System.Windows.FrameworkElement>().Last(c => c.Visibility == System.Windows.Visibility.Visible);
        // The point at the bottom edge of the last visible element, below its bottom margin, is
        // mapped into card coordinates, and the bar's own bottom margin is added. For example, an
        // edge at 402 with an 18 px bar margin needs 420.
        var needed = last.TranslatePoint(new System.Windows.Point(0, last.ActualHeight + last.Margin.Bottom), card).Y + bar.Margin.Bottom;
        // The 0.5 px tolerance keeps rounding from flagging a cut: needing 420 of a 419.6 px row
        // still reports fits.
        return $"{shot}: card needs {needed:0} of {floor:0} px, box {LoginError.ActualHeight:0} px: {(needed <= floor + 0.5 ? "fits" : "CUT")}";
    }

    private void SaveShot(string path)
    {
        // Layout is updated first so Root's actual size matches the state just applied.
        UpdateLayout();
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
        // The size is converted from device-independent units to pixels, so a 960-unit width at a
        // 1.25 scale becomes 1200 pixels.
        var w = (int)Math.Round(Root.ActualWidth * dpi.DpiScaleX);
        var h = (int)Math.Round(Root.ActualHeight * dpi.DpiScaleY);
        // Passing the monitor's DPI makes the render scale to match, so the content fills the w by
        // h bitmap rather than a corner of it.
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(w, h, dpi.PixelsPerInchX, dpi.PixelsPerInchY, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(Root);
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        // The file is created or overwritten, and it is disposed once the encoder has written to
        // it.
        using var fs = File.Create(path);
        enc.Save(fs);
    }

    private static readonly string LauncherDir = AppContext.BaseDirectory;
    /// <summary>
    /// Data, settings, logs and scripts all sit under a data folder next to the launcher's
    /// executable.
    /// </summary>
    private static readonly string DataDir = Path.Combine(LauncherDir, "data");
    private static readonly string SettingsPath = Path.Combine(DataDir, "settings.json");
    private static readonly string LogsDir = Path.Combine(DataDir, "logs");
    private static readonly string ScriptsDir = Path.Combine(DataDir, "scripts");
    private static readonly Dictionary<int, string> InjectedSaves = new();
    private static readonly Core.LauncherLog Log = new(Path.Combine(LogsDir, "launcher.log"));
    /// <summary>
    /// One shared HttpClient serves the window's requests, and any request fails after 30 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly TimeSpan StatusInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan RegionListInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan ReelInterval = TimeSpan.FromSeconds(12);
    private static readonly TimeSpan GamePollInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan GameAppearTimeout = TimeSpan.FromMinutes(3);
    /// <summary>
    /// These are fractions between 0 and 1, keyed by key art path relative to the launcher's
    /// assets.
    /// </summary>
    private static readonly Dictionary<string, double> ArtFocus = new()
    {
        ["keyart/loading-008.jpg"] = 0.58, ["keyart/loading-karma.jpg"] = 0.40,
        ["keyart/loading-002.jpg"] = 0.65, ["keyart/loading-000.jpg"] = 0.60,
        ["keyart/loading-blackdragon-dungeon.jpg"] = 0.63, ["keyart/loading-merchant.jpg"] = 0.38,
        ["keyart/heaventraning-bg-03.jpg"] = 0.50,
    };
}
