/*
 * Runs the launcher window. On startup it resolves the game folder, reads launcher.ini, localizes
 * texts, loads logos and backgrounds, then shows the two server cards while a self-update check
 * runs in the background. Picking a card writes that server's client config, saves the choice in
 * launcher.ini, applies the server's accent theme and starts the Patcher, whose progress reports
 * drive the bars, status texts and info pills. The play button becomes a retry button when the
 * patch fails and launches the client when it succeeds. Going back to server selection cancels the
 * running patch through the shared CancellationTokenSource and resets _running and _result so a
 * new run can start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using IxbeTro.Services;

namespace IxbeTro;

public partial class MainWindow : Window
{
    /// <summary>
    /// Game folder found by ResolveGameDir; logo and background probes also search it and its
    /// launcher subfolder.
    /// </summary>
    private readonly string _gameDir;
    /// <summary>
    /// The one patcher for the window's lifetime, built after _gameDir because it is created from
    /// that folder; its Config feeds the version pill and the notice link.
    /// </summary>
    private readonly Patcher _patcher;
    /// <summary>
    /// Replaced on every return to server selection, so each patch run holds its own token; a
    /// cancelled token tells StartPatchAsync that its run is stale.
    /// </summary>
    private CancellationTokenSource _cts = new();

    private ServerProfile? _server;
    /// <summary>
    /// Outcome of the latest finished patch run; null while a run is in progress or after returning
    /// to selection, which makes BtnPlay_Click ignore clicks.
    /// </summary>
    private PatchResult? _result;
    /// <summary>
    /// Stops StartPatchAsync from starting overlapping runs; cleared when a run finishes or when
    /// selection is shown.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Background for the selection screen and for servers without their own image; stays null if
    /// no candidate loads.
    /// </summary>
    private BitmapImage? _sharedBg;
    /// <summary>
    /// Website link taken from launcher.ini or a built-in default, otherwise filled later from the
    /// patch config's notice URL.
    /// </summary>
    private string? _webUrl;
    /// <summary>
    /// Set only from the discord key in launcher.ini.
    /// </summary>
    private string? _discordUrl;
    // Hosting manifest from which IxbeTro itself auto-updates
    // (launcher.ini -> update_manifest=).
    private string _updateManifestUrl = SelfUpdater.DefaultManifestUrl;

    /// <summary>
    /// Order matters here. _gameDir must exist before the Patcher built from it, and
    /// ApplyIniSettings must run before Loaded reads _updateManifestUrl. ApplyLanguage sets
    /// TxtSelectHint before HighlightLastChoice may overwrite it. TryLoadBackground fills _sharedBg
    /// before ShowServerSelection assigns it to BgImage.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        _gameDir = ResolveGameDir();
        _patcher = new Patcher(_gameDir);

        // lowMemory is logged as true for a 32-bit process.
        DiagnosticsLog.Write($"=== Launcher started; runtime={Environment.Version}; os={Environment.OSVersion}; architecture={SelfUpdater.CurrentArchitecture}; lowMemory={!Environment.Is64BitProcess} ===");
        ApplyIniSettings();
        Loc.Init();
        ApplyLanguage();
        LoadServerLogos();
        SetupCardHover(CardAstra, AstraScale);
        SetupCardHover(CardAeris, AerisScale);
        TryLoadBackground();
        SetupSocialButtons();
        TxtVersion.Text = $"IxbeTro v{SelfUpdater.CurrentVersion.ToString(3)}";
        HighlightLastChoice();
        ShowServerSelection();

        Loaded += MainWindow_Loaded;
    }

    /// <summary>
    /// async void because it is an event handler; each update attempt catches and logs its own
    /// failure, so the window stays usable.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await SelfUpdater.SafeStartupCleanupAsync();
        try
        {
            // Progress goes through Dispatcher.Invoke, so OnLauncherUpdateProgress can touch
            // TxtSelectHint whatever thread reports it.
            var result = await new SelfUpdater().CheckAndApplyAsync(_updateManifestUrl, p =>
                Dispatcher.Invoke(() => OnLauncherUpdateProgress(p)));
            // When files were replaced, a helper process is started for the current exe path and
            // this window closes.
            if (result.Updated)
            {
                SelfUpdater.StartReplacementHelper(Environment.ProcessPath!);
                Dispatcher.Invoke(Close);
                return;
            }
        }
        catch (Exception ex) { DiagnosticsLog.Write("Self-update failed", ex); }
        // Keep startup alive even if the hosting check is offline; retry a restart as soon as files are present again.
        await Task.Delay(SelfUpdater.FirstRevertCooldown.Add(TimeSpan.FromSeconds(5)));
        try
        {
            // Second attempt after the cooldown plus five seconds. Its progress is discarded, so
            // the hint text does not change, and the window closes only if files were installed.
            var install = await new SelfUpdater().EnsureInstallAsync(_updateManifestUrl, _ => { });
            if (install.Updated)
            {
                SelfUpdater.StartReplacementHelper(Environment.ProcessPath!);
                Dispatcher.Invoke(Close);
            }
        }
        catch (Exception ex) { DiagnosticsLog.Write("Launcher install retry failed", ex); }
    }

    /// <summary>Translate the visible texts that live in XAML.</summary>
    private void ApplyLanguage()
    {
        TxtSelectHeader.Text = Loc.T("select_server");
        TxtSelectHint.Text = Loc.T("choose_server");
        AstraTagline.Text = $"{Loc.T("level")} 55-120";
        AerisTagline.Text = $"{Loc.T("level")} 1-99";
        BtnChangeServer.Content = Loc.T("change_server");
        BtnSettings.ToolTip = Loc.T("settings");
        BtnMin.ToolTip = Loc.T("minimize");
        BtnClose.ToolTip = Loc.T("close");
    }

    /// <summary>
    /// A FileNotFoundException from LaunchConfig shows the localized missing-config warning; any
    /// other failure shows its own message.
    /// </summary>
    private void BtnSettings_Click(object sender, RoutedEventArgs e)
    {
        try { _patcher.LaunchConfig(); }
        catch (FileNotFoundException)
        {
            MessageBox.Show(Loc.T("config_missing"), Loc.T("settings"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, Loc.T("settings"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ---------------- server selection ----------------

    private void ShowServerSelection()
    {
        // Cancelling before swapping the source lets a pending StartPatchAsync see its token as
        // cancelled and leave the new state alone.
        _cts.Cancel();
        _cts = new CancellationTokenSource();
        // Reset so the next SelectServer can start a fresh run even while the old Patcher task is
        // still finishing.
        _running = false;
        _result = null;

        PatchPanel.Visibility = Visibility.Collapsed;
        SelectPanel.Visibility = Visibility.Visible;
        TxtBrand.Text = "LAUNCHER";
        TxtBrand.Foreground = (Brush)FindResource("GoldBrush");
        VersionPill.Visibility = Visibility.Collapsed;
        GlowBlob.Fill = new RadialGradientBrush(Color.FromArgb(0x66, 0xE7, 0xB5, 0x5E), Color.FromArgb(0x00, 0xE7, 0xB5, 0x5E));
        // Restores the shared background that SetBackgroundFor replaced; it may be null.
        BgImage.Source = _sharedBg;
    }

    private void CardAstra_Click(object sender, MouseButtonEventArgs e) => SelectServer(ServerProfile.Astra);
    private void CardAeris_Click(object sender, MouseButtonEventArgs e) => SelectServer(ServerProfile.Aeris);

    private void SelectServer(ServerProfile profile)
    {
        _server = profile;

        // Write this server's config_clnt.dat (game client needs it to connect).
        try { _patcher.WriteServerConfig(profile.ServerCode); }
        catch (Exception ex)
        {
            // A failed config write only shows a warning; the choice is still saved and patching
            // still starts.
            MessageBox.Show(Loc.T("servercfg_failed", ex.Message) + "\n\n" + Loc.T("run_as_admin"),
                Loc.T("error"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        SaveLastChoice(profile.Key);

        ApplyTheme(profile);
        SelectPanel.Visibility = Visibility.Collapsed;
        PatchPanel.Visibility = Visibility.Visible;

        // Fire-and-forget: StartPatchAsync handles its own result and state, so the returned task
        // is discarded.
        _ = StartPatchAsync();
    }

    private void ApplyTheme(ServerProfile p)
    {
        var accent = new SolidColorBrush(p.Accent);
        // The play button gradient runs top to bottom, from the accent lightened by Lighten to the
        // second accent.
        var grad = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1),
            GradientStops =
            {
                new GradientStop(Lighten(p.Accent, 0.18), 0),
                new GradientStop(p.Accent2, 1),
            }
        };

        TxtBrand.Text = p.Name;
        TxtBrand.Foreground = accent;
        TxtPercent.Foreground = accent;
        BarOverall.Foreground = accent;
        BarFile.Foreground = accent;
        BtnPlay.Background = grad;
        // A zero-depth shadow in the accent color spreads evenly around the button.
        BtnPlay.Effect = new DropShadowEffect { Color = p.Accent, BlurRadius = 30, ShadowDepth = 0, Opacity = 0.55 };
        GlowBlob.Fill = new RadialGradientBrush(
            Color.FromArgb(0x66, p.Accent.R, p.Accent.G, p.Accent.B),
            Color.FromArgb(0x00, p.Accent.R, p.Accent.G, p.Accent.B));

        // Background: per-server image from the folder, otherwise the shared one.
        SetBackgroundFor(p);

        // Patch version pill: accent-tinted (set once; live version copied later).
        TxtPatchVer.Foreground = accent;
        VersionPill.BorderBrush = new SolidColorBrush(Color.FromArgb(0x44, p.Accent.R, p.Accent.G, p.Accent.B));

        // Server logo (fallbacks to name text if not found).
        var logo = LoadLogo(p);
        // Without a logo, the server name is shown as faint accent-tinted text instead.
        if (logo != null)
        {
            SelectedLogo.Source = logo;
            SelectedLogo.Visibility = Visibility.Visible;
            SelectedName.Visibility = Visibility.Collapsed;
        }
        else
        {
            SelectedLogo.Visibility = Visibility.Collapsed;
            SelectedName.Text = p.Name;
            SelectedName.Foreground = new SolidColorBrush(Color.FromArgb(0x33, p.Accent.R, p.Accent.G, p.Accent.B));
            SelectedName.Visibility = Visibility.Visible;
        }
    }

    private void BtnChangeServer_Click(object sender, RoutedEventArgs e) => ShowServerSelection();

    // ---------------- patching flow ----------------

    private async Task StartPatchAsync()
    {
        // A second call during an active run is ignored. Play stays disabled so retry cannot fire
        // until this run ends.
        if (_running) return;
        _running = true;
        BtnPlay.IsEnabled = false;
        BtnPlay.Content = Loc.T("preparing_btn");

        // A Progress<T> created here on the UI thread posts OnProgress back to that thread, so the
        // handler can set controls directly.
        var progress = new Progress<PatchProgress>(OnProgress);
        // The token is captured before awaiting, so a later ShowServerSelection that swaps _cts
        // can still be detected afterward.
        var ct = _cts.Token;
        var result = await _patcher.RunAsync(progress, ct);
        if (ct.IsCancellationRequested) return; // server changed meanwhile; a newer run owns the state
        _result = result;
        _running = false;

        if (PatchPanel.Visibility != Visibility.Visible) return; // navigated away meanwhile

        if (_result.Success)
        {
            // A positive UpdatedFiles gives the counted message and zero gives up to date; the
            // bars are forced to full either way.
            TxtStatus.Text = _result.UpdatedFiles > 0
                ? Loc.T("update_done_n", _result.UpdatedFiles)
                : Loc.T("up_to_date");
            TxtFile.Text = "";
            TxtSpeed.Text = "";
            BarOverall.Value = 100;
            BarFile.Value = 100;
            TxtPercent.Text = "100%";
            // Even after a successful patch, Play stays disabled when the client executable is
            // absent.
            if (_patcher.ClientExists())
            {
                BtnPlay.IsEnabled = true;
                BtnPlay.Content = Loc.T("play");
            }
            else
            {
                BtnPlay.IsEnabled = false;
                BtnPlay.Content = Loc.T("no_game_file");
                TxtStatus.Text = Loc.T("client_missing");
            }
        }
        else
        {
            TxtStatus.Text = Loc.T("error");
            // On failure the error and the diagnostics log path are shown, and Play becomes a
            // retry button that BtnPlay_Click routes back to StartPatchAsync.
            TxtFile.Text = _result.ErrorMessage + $"\nLog: {DiagnosticsLog.FilePath}";
            BtnPlay.IsEnabled = true;
            BtnPlay.Content = Loc.T("retry");
        }
    }

    /// <summary>
    /// Status text and percentages update on every report. File name and speed update only while
    /// checking or downloading, are cleared during the loading phases, and are left unchanged in
    /// other phases.
    /// </summary>
    private void OnProgress(PatchProgress p)
    {
        TxtStatus.Text = LocalizePhase(p);
        BarOverall.Value = p.OverallPercent;
        BarFile.Value = p.FilePercent;
        TxtPercent.Text = $"{p.OverallPercent:0}%";

        switch (p.Phase)
        {
            case PatchPhase.Init:
            case PatchPhase.LoadingConfig:
            case PatchPhase.LoadingList:
                TxtFile.Text = "";
                TxtSpeed.Text = "";
                break;
            case PatchPhase.Checking:
            case PatchPhase.Downloading:
                TxtFile.Text = p.CurrentFile;
                // A speed of zero or below shows nothing instead of 0.0 B/s.
                TxtSpeed.Text = p.SpeedBytesPerSec > 0 ? FormatSpeed(p.SpeedBytesPerSec) : "";
                break;
        }

        if (p.Phase == PatchPhase.Error && !string.IsNullOrEmpty(p.ErrorMessage))
            TxtFile.Text = p.ErrorMessage;

        // Any phase other than Error counts as online.
        UpdateInfoPills(p.Phase != PatchPhase.Error);
    }

    /// <summary>Show the live client version / online state.</summary>
    private void UpdateInfoPills(bool online)
    {
        // The version pill appears once the patch config has a CRC version, and this method never
        // hides it; only ShowServerSelection collapses it again.
        var ver = _patcher.Config?.CrcVersion;
        if (!string.IsNullOrWhiteSpace(ver))
        {
            TxtPatchVer.Text = $"PATCH {ver}";
            VersionPill.Visibility = Visibility.Visible;
        }

        TxtStatusPill.Text = online ? "ONLINE" : "OFFLINE";
        StatusDot.Fill = new SolidColorBrush(online
            ? Color.FromRgb(0x55, 0xC4, 0x6A)
            : Color.FromRgb(0xC4, 0x55, 0x55));

        // Social links appear once the server's notice URL is known (post-check).
        if (_webUrl == null && BtnWeb.Visibility != Visibility.Visible)
        {
            // Reached only when SetupSocialButtons left _webUrl null, for example when
            // launcher.ini has a website value that CleanUrl rejects; the notice URL then fills
            // the web button once.
            var web = CleanUrl(_patcher.Config?.NoticeUrl);
            if (web != null)
            {
                _webUrl = web;
                BtnWeb.Visibility = Visibility.Visible;
                SocialSep.Visibility = Visibility.Visible;
            }
        }
    }

    /// <summary>
    /// Phases not listed fall back to the patcher's own status text; Downloading appends the done
    /// and total file counts.
    /// </summary>
    private string LocalizePhase(PatchProgress p) => p.Phase switch
    {
        PatchPhase.Init => Loc.T("preparing"),
        PatchPhase.LoadingConfig => Loc.T("loading_config"),
        PatchPhase.LoadingList => Loc.T("loading_list"),
        PatchPhase.Checking => Loc.T("checking"),
        PatchPhase.Downloading => $"{Loc.T("downloading")} ({p.FilesDone}/{p.FilesTotal})",
        PatchPhase.Deleting => Loc.T("deleting"),
        PatchPhase.UpToDate => Loc.T("up_to_date"),
        PatchPhase.Done => Loc.T("update_done"),
        PatchPhase.Error => Loc.T("error"),
        _ => p.StatusText,
    };

    private void BtnPlay_Click(object sender, RoutedEventArgs e)
    {
        // A null _result means a run is still going or none has finished, so the click does
        // nothing.
        if (_result is { Success: false }) { _ = StartPatchAsync(); return; }
        if (_result is { Success: true })
        {
            try
            {
                // The window closes only if LaunchGame returns without throwing; otherwise it
                // stays open and shows the error.
                _patcher.LaunchGame(_result.RunPath);
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Loc.T("launch_failed"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    // ---------------- logos ----------------

    private void LoadServerLogos()
    {
        SetCardLogo(ServerProfile.Astra, AstraLogo, AstraFallback);
        SetCardLogo(ServerProfile.Aeris, AerisLogo, AerisFallback);
    }

    /// <summary>
    /// Shows the image and hides the text fallback, or the reverse when no logo loads.
    /// </summary>
    private void SetCardLogo(ServerProfile p, Image img, TextBlock fallback)
    {
        var logo = LoadLogo(p);
        if (logo != null)
        {
            img.Source = logo;
            img.Visibility = Visibility.Visible;
            fallback.Visibility = Visibility.Collapsed;
        }
        else
        {
            img.Visibility = Visibility.Collapsed;
            fallback.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Find the server logo image. First probes well-known folders next to the
    /// game (drop the images in the game folder, <c>launcher\</c> or
    /// <c>launcher\assets\</c>). If nothing is found there, falls back to the
    /// copies embedded inside the launcher exe. Supports .png / .jpg / images.
    /// </summary>
    private BitmapImage? LoadLogo(ServerProfile p)
    {
        // Probe order is each base folder in turn, each logo name in turn, and the folder itself
        // before its assets subfolder; the first file that decodes wins.
        var baseDirs = new[]
        {
            AppContext.BaseDirectory,
            _gameDir,
            Path.Combine(_gameDir, "launcher"),
        };
        foreach (var dir in baseDirs)
            foreach (var name in p.LogoFiles)
                foreach (var path in new[] { Path.Combine(dir, name), Path.Combine(dir, "assets", name) })
                {
                    if (!File.Exists(path)) continue;
                    try
                    {
                        var logo = new BitmapImage();
                        logo.BeginInit();
                        // OnLoad decodes the whole file at EndInit so the file is not held open;
                        // Freeze makes the image immutable and usable from any thread.
                        logo.CacheOption = BitmapCacheOption.OnLoad;
                        logo.UriSource = new Uri(path);
                        logo.EndInit();
                        logo.Freeze();
                        return logo;
                    }
                    catch { /* unreadable/corrupt file -> try next */ }
                }

        // Fallback: copies embedded inside the exe.
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            var resources = asm.GetManifestResourceNames();
            foreach (var name in p.LogoFiles)
            {
                // Manifest resource names carry a dotted prefix, so matching a dot plus the file
                // name finds the embedded copy.
                var res = resources.FirstOrDefault(r =>
                    r.EndsWith("." + name, StringComparison.OrdinalIgnoreCase));
                if (res == null) continue;

                // The stream can be disposed right after EndInit because OnLoad caching has
                // already read it.
                using var stream = asm.GetManifestResourceStream(res);
                if (stream == null) continue;
                var logo = new BitmapImage();
                logo.BeginInit();
                logo.CacheOption = BitmapCacheOption.OnLoad;
                logo.StreamSource = stream;
                logo.EndInit();
                logo.Freeze();
                return logo;
            }
        }
        catch { /* corrupt resource -> no logo */ }

        return null;
    }

    // ---------------- hover animation ----------------

    private void SetupCardHover(UIElement card, ScaleTransform scale)
    {
        // Entering grows the card by four percent; leaving returns it to normal size.
        card.MouseEnter += (_, _) => AnimateScale(scale, 1.04);
        card.MouseLeave += (_, _) => AnimateScale(scale, 1.0);
    }

    /// <summary>
    /// BeginAnimation replaces any running animation on the property, so a quick leave after an
    /// enter starts from the current scale instead of jumping.
    /// </summary>
    private static void AnimateScale(ScaleTransform scale, double to)
    {
        var duration = TimeSpan.FromMilliseconds(120);
        var ease = new QuadraticEase();
        scale.BeginAnimation(ScaleTransform.ScaleXProperty,
            new DoubleAnimation(to, duration) { EasingFunction = ease });
        scale.BeginAnimation(ScaleTransform.ScaleYProperty,
            new DoubleAnimation(to, duration) { EasingFunction = ease });
    }

    private static Color Lighten(Color c, double amount)
    {
        // Moves each channel toward 255 by the given fraction. With 0.18, a channel of 100 becomes
        // 100 + 155 × 0.18 = 127.9, truncated to 127, while 255 stays 255.
        byte L(byte v) => (byte)Math.Min(255, v + (255 - v) * amount);
        return Color.FromRgb(L(c.R), L(c.G), L(c.B));
    }

    // ---------------- assets ----------------

    private void TryLoadBackground()
    {
        // Names are tried in order across the three probe folders, including a path in a patcher
        // subfolder. The embedded bg.png is used only when none loads, and the result may still be
        // null.
        _sharedBg = LoadImageFile(new[] { "bg.png", "bg.jpg", "launcher_bg.png", "launcher_bg.jpg", @"patcher\bg.png" })
                    ?? LoadEmbeddedImage("bg.png");
        BgImage.Source = _sharedBg;
    }

    /// <summary>Background for the selected server: <c>bg_aeris.png</c> /
    /// <c>bg_astra.png</c> (or their alternative names) next to the launcher/
    /// game, falling back to the embedded copy then the shared background.</summary>
    private void SetBackgroundFor(ServerProfile p)
    {
        // For a Key of astra the first candidate is bg_astra.png; the embedded bg_<key>.png comes
        // next and the shared background last.
        var img = LoadImageFile(new[]
        {
            $"bg_{p.Key}.png", $"bg_{p.Key}.jpg",
            $"{p.Key}_bg.png", $"{p.Key}_bg.jpg",
            $"background_{p.Key}.png", $"background_{p.Key}.jpg",
        }) ?? LoadEmbeddedImage($"bg_{p.Key}.png");

        BgImage.Source = img ?? _sharedBg;
    }

    /// <summary>
    /// Returns null when no resource name ends with the file name or when decoding fails.
    /// </summary>
    private BitmapImage? LoadEmbeddedImage(string fileName)
    {
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            var res = asm.GetManifestResourceNames()
                .FirstOrDefault(r => r.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase));
            if (res == null) return null;

            using var stream = asm.GetManifestResourceStream(res);
            if (stream == null) return null;
            var img = new BitmapImage();
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = stream;
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch { return null; } // corrupt embedded image -> no image
    }

    private BitmapImage? LoadImageFile(string[] names)
    {
        // Folder order sets priority: the launcher's own folder comes before the game folder,
        // which comes before its launcher subfolder. Within a folder, names are tried in array
        // order.
        var dirs = new[] { AppContext.BaseDirectory, _gameDir, Path.Combine(_gameDir, "launcher") };
        foreach (var dir in dirs)
            foreach (var name in names)
            {
                var path = Path.Combine(dir, name);
                if (!File.Exists(path)) continue;
                try
                {
                    var img = new BitmapImage();
                    img.BeginInit();
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    img.UriSource = new Uri(path);
                    img.EndInit();
                    img.Freeze();
                    return img;
                }
                catch { /* corrupt/unreadable image file -> try next candidate */ }
            }
        return null;
    }

    /// <summary>
    /// launcher.ini sits beside the launcher exe, not in the game folder.
    /// </summary>
    private string IniPath => Path.Combine(AppContext.BaseDirectory, "launcher.ini");

    /// <summary>
    /// Reads key=value lines into a case-insensitive map, splitting at the first '=' so values may
    /// contain '='. Lines with nothing before the '=' are skipped, and a repeated key keeps its
    /// last value. A missing or unreadable file gives an empty map.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, string> ReadIni()
    {
        var d = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(IniPath))
                foreach (var line in File.ReadAllLines(IniPath))
                {
                    var i = line.IndexOf('=');
                    if (i > 0) d[line[..i].Trim()] = line[(i + 1)..].Trim();
                }
        }
        catch { }
        return d;
    }

    /// <summary>Remember the last selected server for next launch.</summary>
    private void SaveLastChoice(string key)
    {
        try
        {
            var d = ReadIni();
            // The file is rewritten from the parsed map, so only key=value pairs are written back,
            // separated by newlines; write failures are ignored.
            d["server"] = key;
            File.WriteAllText(IniPath, string.Join("\n", d.Select(kv => $"{kv.Key}={kv.Value}")) + "\n");
        }
        catch { }
    }

    private void ApplyIniSettings()
    {
        var d = ReadIni();
        // parallel is applied only when it parses as a number from 1 to 16; otherwise the Patcher
        // keeps its own setting.
        if (d.TryGetValue("parallel", out var v) && int.TryParse(v, out var n) && n is >= 1 and <= 16)
            _patcher.MaxParallelDownloads = n;
        // update_manifest replaces the default manifest URL only if it passes CleanUrl.
        if (d.TryGetValue("update_manifest", out var m) && CleanUrl(m) is { } manifest)
            _updateManifestUrl = manifest;
    }

    /// <summary>Accent border + hint on the card of the last used server.</summary>
    private void HighlightLastChoice()
    {
        try
        {
            // The stored value is compared exactly, so only lower-case aeris or astra highlights a
            // card; anything else keeps the default hint.
            var last = ReadIni().TryGetValue("server", out var k) ? k : "";
            var border = last == "aeris" ? CardAeris : last == "astra" ? CardAstra : null;
            if (border != null)
            {
                border.BorderBrush = new SolidColorBrush(Color.FromArgb(0x88, 0xFF, 0xFF, 0xFF));
                TxtSelectHint.Text = Loc.T("last_server");
            }
        }
        catch { }
    }

    // ---------------- social buttons ----------------

    private void SetupSocialButtons()
    {
        // A website key in the ini, even an invalid one, replaces the built-in default. discord
        // has no default, so its button shows only when launcher.ini has an http or https URL for
        // it.
        var ini = ReadIni();
        _webUrl = CleanUrl(ini.TryGetValue("website", out var w)
            ? w : "https://www.gameportal.example/");
        _discordUrl = CleanUrl(ini.TryGetValue("discord", out var d) ? d : null);

        BtnWeb.ToolTip = "Website";
        BtnDiscord.ToolTip = "Discord";
        BtnWeb.Visibility = _webUrl != null ? Visibility.Visible : Visibility.Collapsed;
        BtnDiscord.Visibility = _discordUrl != null ? Visibility.Visible : Visibility.Collapsed;
        SocialSep.Visibility = (_webUrl != null || _discordUrl != null)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BtnWeb_Click(object sender, RoutedEventArgs e) => OpenUrl(_webUrl);
    private void BtnDiscord_Click(object sender, RoutedEventArgs e) => OpenUrl(_discordUrl);

    private static string? CleanUrl(string? url)
    {
        url = url?.Trim();
        if (string.IsNullOrEmpty(url)) return null;
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return null;
        return url;
    }

    /// <summary>
    /// Shows the launcher self-update percentage in the selection hint, replacing the localized
    /// hint text.
    /// </summary>
    private void OnLauncherUpdateProgress(LauncherUpdateProgress p) =>
        TxtSelectHint.Text = $"Launcher guncelleniyor... %{p.Percent:0}";

    private static void OpenUrl(string? url)
    {
        // UseShellExecute hands the URL to the shell's default handler; a null or empty URL, or a
        // failed start, does nothing.
        if (string.IsNullOrEmpty(url)) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* no default browser etc. -> nothing */ }
    }

    // ---------------- helpers ----------------

    /// <summary>
    /// The game folder is the nearest ancestor that contains TorrentPatch.url.xml
    /// (the launcher normally sits in its config folder, or a "launcher" subfolder).
    /// </summary>
    private static string ResolveGameDir()
    {
        // Checks the launcher folder and up to three parents for TorrentPatch.url.xml, stopping
        // early at the root where Parent is null. Without a match it falls back to the launcher
        // folder; the trailing separator is trimmed in both cases.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        for (int i = 0; i < 4 && dir != null; i++, dir = dir.Parent!)
        {
            if (File.Exists(Path.Combine(dir.FullName, "TorrentPatch.url.xml")))
                return dir.FullName.TrimEnd(Path.DirectorySeparatorChar);
        }
        return AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit is GB/s. For example, 1,536,000
    /// becomes 1500 and then about 1.46, shown as 1.5 MB/s.
    /// </summary>
    private static string FormatSpeed(double bytesPerSec)
    {
        string[] units = { "B/s", "KB/s", "MB/s", "GB/s" };
        double v = bytesPerSec;
        int u = 0;
        while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
        return $"{v:0.0} {units[u]}";
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove needs the left button to be down, so other buttons are ignored.
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    private void BtnMin_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling first lets a running patch see the cancellation before the window closes.
        _cts.Cancel();
        Close();
    }
}
