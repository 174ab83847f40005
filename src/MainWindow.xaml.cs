using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using HotelTvProvisioner.Steps;

namespace HotelTvProvisioner;

public partial class MainWindow : Window
{
    // State shared across steps
    private readonly ProvisionerState _state = new();
    /// <summary>
    /// Loaded before the constructor body runs, so the step factories below can capture it.
    /// </summary>
    private readonly AppSettings _settings = AppSettings.Load();

    // Ordered list of step factories. Each constructor takes (state, nextAction, backAction).
    private readonly List<System.Func<UserControl>> _stepFactories;
    /// <summary>
    /// Must stay in the same order and count as _stepFactories; ShowStep indexes both with the same
    /// index.
    /// </summary>
    private readonly string[] _stepNames =
    {
        "Welcome",
        "Customer",
        "Prepare TV",
        "WiFi",
        "Enter IP",
        "Room",
        "Configure",
        "Provision",
        "Google sign-in",
        "Install apps",
        "Done",
    };

    private int _stepIndex;

    public MainWindow()
    {
        InitializeComponent();

        // Show the version the installer was built with.
        try
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            if (v != null)
            {
                VersionLabel.Text = $"v{v.Major}.{v.Minor}.{v.Build}";
                Title = $"Atrium Installer v{v.Major}.{v.Minor}.{v.Build}";
            }
        }
        catch { /* cosmetic only */ }

        // Factories, not instances: each visit builds a new step control, so going back re-runs
        // the step constructor against the current state.
        _stepFactories = new List<System.Func<UserControl>>
        {
            () => new WelcomeStep(GoNext),
            () => new CustomerStep(_state, _settings, GoNext, GoBack),
            () => new PrepareTvStep(GoNext, GoBack),
            () => new WifiStep(_state, _settings, GoNext, GoBack),
            () => new DiscoverStep(_state, GoNext, GoBack),
            () => new RoomStep(_state, GoNext, GoBack),
            () => new ConfigureStep(_state, GoNext, GoBack),
            () => new ProvisionStep(_state, GoNext, GoBack),
            () => new GoogleSigninStep(_state, _settings, GoNext, GoBack),
            () => new InstallAppsStep(_state, GoNext, GoBack),
            () => new DoneStep(_state, RestartWizard, Close),
        };

        // Pre-extract bundled adb binaries to a temp dir for this session.
        try
        {
            // Runs before any step is shown; on failure the app shuts down and the return skips
            // the prefetch, update check and first step.
            _state.AdbPath = Adb.AdbBundle.Extract();
            AppLog.Write("ADB", $"Bundled adb extracted to {_state.AdbPath}");
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                $"Failed to prepare ADB tools:\n\n{ex.Message}\n\nThis EXE may have been built without bundled adb binaries. " +
                "See installer/README.md for instructions on rebuilding with adb included.",
                "Atrium Installer", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            Application.Current.Shutdown();
            return;
        }

        // Kick off background pre-fetch of latest APK while the tech works
        // through the first steps. Non-fatal: a failure here just means the
        // install step will retry the download itself.
        PrefetchApkAsync();
        // Both tasks are started without awaiting; each catches its own exceptions, so neither can
        // reach the unhandled-exception handlers.
        CheckForNewerInstallerAsync();

        ShowStep(0);
    }

    private async System.Threading.Tasks.Task CheckForNewerInstallerAsync()
    {
        // Non-blocking, 8 s timeout, never fails the app. We compare this
        // EXE's assembly version to the latest published version on the
        // update server. If newer, ask the tech to update.
        try
        {
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var json = await http.GetStringAsync(AppSettings.ServerUrl("https://updates.harbourline.example/installer-version"));
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var latest = doc.RootElement.GetProperty("version").GetString() ?? "";
            var url = doc.RootElement.TryGetProperty("url", out var u) ? u.GetString() : null;
            var mine = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // Only Major.Minor.Build is compared, so a revision-only difference never prompts.
            // Example: running 1.4.2, server says "1.4.10" gives 1.4.10 > 1.4.2 and a prompt.
            if (mine is null || !Version.TryParse(latest, out var v) ||
                new Version(v.Major, v.Minor, Math.Max(v.Build, 0)) <= new Version(mine.Major, mine.Minor, mine.Build))
            {
                return; // up to date (or we couldn't compare) — carry on silently
            }
            AppLog.Write("UPDATE", $"newer installer available: {latest} (running {mine.Major}.{mine.Minor}.{mine.Build})");
            // The HTTP await may resume off the UI thread, so the MessageBox is marshalled through
            // the dispatcher.
            await Dispatcher.InvokeAsync(() =>
            {
                var ans = System.Windows.MessageBox.Show(
                    "A newer version of this tool is available (v" + latest + " — you are running v" +
                    mine.Major + "." + mine.Minor + "." + mine.Build + ").\n\n" +
                    "Newer versions fix real provisioning problems, so please update before doing a TV.\n\n" +
                    "Download it now? It opens in your browser — run the downloaded file and delete this old one.",
                    "Update available",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Information);
                // With no "url" in the response, Yes just closes the dialog.
                if (ans == System.Windows.MessageBoxResult.Yes && !string.IsNullOrEmpty(url))
                {
                    try { System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); }
                    catch (Exception ex) { AppLog.Write("UPDATE", $"browser open failed: {ex.Message}"); }
                }
            });
        }
        catch (Exception ex)
        {
            // Offline or DNS blocked — that's fine, carry on.
            AppLog.Write("UPDATE", $"version check failed (non-fatal): {ex.Message}");
        }
    }

    private static async System.Threading.Tasks.Task PrefetchApkAsync()
    {
        try
        {
            AppLog.Write("OTA", "Pre-fetching latest APK in the background");
            await Provisioning.ApkDownloader.FetchLatestAsync(
                new System.Progress<string>(s => AppLog.Write("OTA", "prefetch: " + s)),
                ct: System.Threading.CancellationToken.None);
            AppLog.Write("OTA", "Pre-fetch complete");
        }
        catch (Exception ex)
        {
            AppLog.Write("OTA", $"Pre-fetch failed (non-fatal): {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Out-of-range targets are ignored by ShowStep, so Next on the last step and Back on the first
    /// do nothing.
    /// </summary>
    private void GoNext() => ShowStep(_stepIndex + 1);
    private void GoBack() => ShowStep(_stepIndex - 1);

    /// <summary>
    /// Called from the Done step after the tech clicks "Provision another TV".
    /// Wipes per-TV state plus location and cast server URL, but KEEPS the
    /// customer chosen at Step 2 so a tech doing a batch of TVs doesn't have
    /// to re-pick the customer every time. WiFi creds also persist.
    /// </summary>
    private async void RestartWizard()
    {
        // Per-TV state — clear so the next TV gets fresh values.
        _state.SelectedDevice = null;
        // CustomerId, CustomerName, Brand, WiFi fields, HardwareId, TvRole and the registration
        // lookup are not reset here and carry into the next TV.
        _state.RoomNumber = "";
        _state.Location = "";
        _state.CastServerUrl = "";

        // Customer selection and wifi SSID/password stay.

        // Kill the adb server. Between TVs the tech re-prepares the next TV, which
        // tears down + recreates TCP connections; without this fresh server, those
        // connections can go to stale state and eat a wizard retry. Cost is ~200ms
        // (re-handshake on next adb op).
        try
        {
            // The kill is awaited before the step is shown, so the Prepare TV step starts against
            // a fresh adb server.
            var adb = new Adb.AdbClient(_state.AdbPath);
            await adb.KillServerAsync();
            AppLog.Write("ADB", "Killed adb server between TVs (RestartWizard)");
        }
        catch (Exception ex)
        {
            AppLog.Write("ADB", $"kill-server on RestartWizard failed (non-fatal): {ex.Message}");
        }

        // Jump straight to the "Prepare the TV" step (index 2). Step 0 is the
        // welcome splash and step 1 is the customer dropdown — both already have
        // sensible persisted values, so re-walking them was redundant for next-TV.
        ShowStep(2);
    }

    private void ShowStep(int index)
    {
        // The range check also guards _stepNames, which has the same length.
        if (index < 0 || index >= _stepFactories.Count) return;
        _stepIndex = index;
        AppLog.Write("STEP", $"Show step {index + 1}/{_stepFactories.Count} — {_stepNames[index]}");

        // The step is constructed after _stepIndex is set, so a GoNext or GoBack fired from its
        // constructor moves relative to it.
        StepHost.Content = _stepFactories[index]();
        var crumb = $"Step {index + 1} of {_stepFactories.Count} — {_stepNames[index]}";
        // The customer suffix appears only once CustomerName is non-empty.
        if (!string.IsNullOrEmpty(_state.CustomerName))
            crumb += "   ·   Customer: " + _state.CustomerName;
        StepBreadcrumb.Text = crumb;
    }
}
