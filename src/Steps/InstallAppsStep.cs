using System.Net.Http;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using HotelTvProvisioner.Adb;

namespace HotelTvProvisioner.Steps;

public partial class InstallAppsStep : UserControl
{
    private readonly ProvisionerState _state;
    private readonly Action _next;
    private readonly Action _back;
    private AdbClient? _adb;
    private readonly Queue<string> _queue = new();     // installs waiting their turn (FIFO)
    private bool _busy;                                // a queue-pump is running
    private List<string> _apps = new();                // hotel's required packages, from portal
    private HashSet<string> _installed = new(StringComparer.OrdinalIgnoreCase);

    private static readonly Regex PackageNamePattern = new("^[A-Za-z0-9_.]+$");

    public InstallAppsStep(ProvisionerState state, Action next, Action back)
    {
        InitializeComponent();
        _state = state;
        _next = next;
        _back = back;
        Loaded += async (_, _) => { await InitAsync(); };
    }

    private async Task InitAsync()
    {
        // The list is fetched before connecting so rows render even when the TV never connects.
        await FetchAppListAsync();    // portal's assigned packages (named so we render something useful even before connect)
        await ConnectAsync();         // reconnect ADB, check account, then refresh (renders rows from _apps)
    }

    // ---- portal: which apps this hotel needs ----
    private async Task FetchAppListAsync()
    {
        // With no customer id there is nothing to ask the portal for, so the empty-list message is
        // shown.
        if (string.IsNullOrWhiteSpace(_state.CustomerId)) { RenderRows(); return; }
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var resp = await http.GetFromJsonAsync<AppsResponse>(
                AppSettings.ServerUrl($"https://portal.example/api/installer/apps?customerId={Uri.EscapeDataString(_state.CustomerId)}"));
            // A null body or missing "apps" property gives an empty list, which renders the
            // nothing-to-install message.
            _apps = resp?.Apps ?? new();
            AppLog.Write("APPS", $"assigned apps: {_apps.Count}");
        }
        catch (Exception ex)
        {
            AppLog.Write("APPS", "app list fetch failed: " + ex.Message);
            StatusText.Text = "Couldn't load this hotel's app list from the portal — check the laptop's internet, then Reconnect.";
        }
        // Runs after a failed fetch too, redrawing whatever _apps held before.
        RenderRows();
    }

    // ---- connection ----
    private async Task ConnectAsync()
    {
        if (_state.SelectedDevice is null)
        {
            ConnText.Text = "No TV selected — go Back and pick the TV again.";
            return;
        }
        _adb = new AdbClient(_state.AdbPath) { Target = _state.SelectedDevice.IpPort };

        // Reconnect loop — on a fresh TV adbd's TCP port may not be ready for a few
        // seconds after we enable it. Retry every 4 s for ~48 s before showing manual
        // reconnect instructions.
        const int connectMaxAttempts = 12;   //12 × 4 s ≈ 48 s total
        for (int attempt = 1; attempt <= connectMaxAttempts; attempt++)
        {
            ConnText.Text = attempt == 1 ? "Connecting to the TV…" : $"Connecting to the TV… (attempt {attempt})";
            // Only a connect whose boot_completed reads exactly "1" counts; a TV that accepts the
            // socket but is still booting falls through to the delay and is retried.
            if (await _adb.ConnectAsync(_state.SelectedDevice.IpPort, 1))
            {
                var bootOk = await _adb.ShellAsync("getprop sys.boot_completed");
                if (bootOk.Success && bootOk.Stdout.Trim() == "1")
                {
                    ConnText.Text = "Connected to the TV.";
                    RefreshButton.IsEnabled = true;
                    FallbackButton.IsEnabled = true;
                    await CheckAccountAsync();
                    await RefreshAsync();
                    return;
                }
            }
            // The delay also runs after a failed boot check, so each of the 12 attempts costs
            // about 4 s plus the connect time.
            await Task.Delay(4000);
        }
        ConnText.Text = "Could not reach the TV. Check it is on and on the hotel network, then click Reconnect.";
    }

    private async Task CheckAccountAsync()
    {
        if (_adb is null) return;
        var acc = await _adb.ShellAsync("dumpsys account");
        // Either marker counts as a signed-in Google account; a failed dumpsys shows the banner,
        // as if no account were present.
        bool hasGoogle = acc.Success && (acc.Combined.Contains("type=com.google", StringComparison.OrdinalIgnoreCase)
                                         || acc.Combined.Contains("com.google}", StringComparison.OrdinalIgnoreCase));
        NoAccountBanner.Visibility = hasGoogle ? Visibility.Collapsed : Visibility.Visible;
    }

    // list rows come from the portal-driven app list (_apps), not a fixed streamer template
    private void RenderRows()
    {
        AppsPanel.Children.Clear();
        if (_apps.Count == 0)
        {
            AppsPanel.Children.Add(new TextBlock
            {
                Text = "No streaming apps are assigned to this hotel on the portal (Apps tab) — nothing to install.",
                Style = (Style)FindResource("Body")
            });
            return;
        }
        foreach (var pkg in _apps)
        {
            // Case-insensitive set, matching how RefreshAsync filled it.
            bool installed = _installed.Contains(pkg);
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            var mark = new TextBlock { Text = installed ? "✓  " : "○  ", FontSize = 16, FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center, Foreground = installed ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.Gray };
            DockPanel.SetDock(mark, Dock.Left);
            row.Children.Add(mark);
            if (!installed)
            {
                var btn = new Button { Content = "Install", Style = (Style)FindResource("SecondaryButton"), Padding = new Thickness(14, 4, 14, 4), Tag = pkg };
                btn.Click += Install_Click;
                DockPanel.SetDock(btn, Dock.Right);
                row.Children.Add(btn);
            }
            row.Children.Add(new TextBlock { Text = FriendlyAppName(pkg), VerticalAlignment = VerticalAlignment.Center, Style = (Style)FindResource("Body") });
            AppsPanel.Children.Add(row);
        }
    }

    private async Task RefreshAsync()
    {
        // With no assigned apps there is nothing to compare, so the status line is left as it is.
        if (_adb is null || _apps.Count == 0) return;
        var pm = await _adb.ShellAsync("pm list packages", default, TimeSpan.FromSeconds(12));
        // An "offline" reply can come with Success still true, so it is checked separately; one
        // reconnect and one retry are made, and the retried result is used whatever it is.
        if (!pm.Success || pm.Combined.Contains("offline", StringComparison.OrdinalIgnoreCase))
        {
            await _adb.ConnectAsync(_state.SelectedDevice!.IpPort, 2);
            pm = await _adb.ShellAsync("pm list packages", default, TimeSpan.FromSeconds(12));
        }
        // Whole-line match on "package:" + name, so an assigned package that is a prefix of another
        // installed one (com.x beside com.x.beta) doesn't count as installed. Only assigned
        // packages end up in the set, so missing never goes negative.
        var lines = pm.Combined.Split('\n', StringSplitOptions.TrimEntries);
        _installed = _apps.Where(p => lines.Contains("package:" + p, StringComparer.OrdinalIgnoreCase))
                          .ToHashSet(StringComparer.OrdinalIgnoreCase);
        int missing = _apps.Count - _installed.Count;
        StatusText.Text = missing == 0 ? $"All {_apps.Count} app(s) installed ✓" : $"{missing} of {_apps.Count} still to install.";
        RenderRows();
    }

    // ---- install: QUEUED — click as many as you like, they install one after the other ----
    private void Install_Click(object sender, RoutedEventArgs e)
    {
        if (_adb is null) return;
        var pkg = (sender as Button)?.Tag as string;
        if (string.IsNullOrEmpty(pkg)) return;
        // Guards only against packages still waiting; one that is already dequeued and installing
        // can be queued again if its button is rebuilt by a refresh.
        if (_queue.Contains(pkg)) return;                           // already queued — no double-tap

        // give the user immediate feedback: this one's queued
        if (sender is Button b) { b.Content = "Queued"; b.IsEnabled = false; }
        _queue.Enqueue(pkg);
        _ = PumpQueueAsync();
    }

    private async Task PumpQueueAsync()
    {
        // _busy is shared with Refresh, Reconnect and Fallback, so while any of those runs a new
        // click only enqueues; that action starts the pump again when it ends.
        if (_busy) return;                                          // someone else is pumping
        _busy = true;
        try
        {
            while (_queue.Count > 0)
            {
                var pkg = _queue.Dequeue();
                await InstallOneAsync(pkg);
                // if more are waiting, show how many
                if (_queue.Count > 0) StatusText.Text += $"  ({_queue.Count} still queued)";
            }
        }
        finally { _busy = false; }
    }

    private async Task InstallOneAsync(string pkg)
    {
        if (_adb is null) return;
        var name = FriendlyAppName(pkg);

        // The package name is concatenated into a shell command, so anything outside letters,
        // digits, underscore and dot is refused before it reaches the TV.
        if (!PackageNamePattern.IsMatch(pkg)) { StatusText.Text = $"Couldn't open {name} — the package name is not valid."; return; }

        StatusText.Text = $"{name} — opening its Play Store page on the TV…";
        // open the app's Play Store page on the TV
        var cmd = "am start -a android.intent.action.VIEW -d market://details?id=" + pkg;
        var r = await _adb.ShellAsync(cmd, default, TimeSpan.FromSeconds(12));
        if (!r.Success || r.Combined.Contains("offline", StringComparison.OrdinalIgnoreCase))
        {
            await _adb.ConnectAsync(_state.SelectedDevice!.IpPort, 2);
            r = await _adb.ShellAsync(cmd, default, TimeSpan.FromSeconds(12));
        }
        if (!r.Success) { StatusText.Text = $"Couldn't open {name} — check the TV / click Reconnect."; return; }

        // wait until the Play Store is in the foreground before pressing Install
        var playReady = await WaitForPlayForegroundAsync();

        // press Install
        StatusText.Text = $"{name} — pressing Install…";
        // Keyevent 23 is DPAD_CENTER (OK); it is sent even when the foreground check timed out,
        // and the message below tells the technician which case occurred.
        await _adb.ShellAsync("input keyevent 23", default, TimeSpan.FromSeconds(8));

        StatusText.Text = playReady
            ? $"{name} — opened Play and pressed Install. Give it a few seconds, then click Refresh to see the tick."
            : $"{name} — sent to Play and pressed Install (couldn't confirm the page loaded). Click Refresh to check; use the remote's OK button if it didn't take.";
    }

    /// <summary>
    /// Polls until Play Store's Activity is the foreground (so its page has finished rendering),
    /// up to ~8 s. Returns true on confirmation, false on timeout.
    /// </summary>
    private async Task<bool> WaitForPlayForegroundAsync()
    {
        if (_adb is null) return false;
        // Ten polls of 800 ms plus each shell call's own time, so the wait can run past 8 s.
        for (int waited = 0; waited < 8000; waited += 800)
        {
            var act = await _adb.ShellAsync("dumpsys activity activities | grep -E 'mResumedActivity|topResumedActivity'", default, TimeSpan.FromSeconds(5));
            // "vending" is matched anywhere in the resumed-activity lines; a failed shell call
            // leaves Stdout without it and simply polls again.
            if (act.Stdout.Contains("vending", StringComparison.OrdinalIgnoreCase)) return true;
            await Task.Delay(800);
        }
        return false;
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // Returns silently while the install queue or another button is running, so Refresh does
        // not interleave adb commands with an install.
        if (_busy) return;
        _busy = true;
        try { await CheckAccountAsync(); await RefreshAsync(); }
        finally { _busy = false; _ = PumpQueueAsync(); }
    }

    private async void Reconnect_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _busy = true;
        try { await ConnectAsync(); }
        finally { _busy = false; _ = PumpQueueAsync(); }
    }

    /// <summary>Fallback when the auto-keypress didn't land on "Install": fires keyevent 23 (OK) once more.</summary>
    private async void Fallback_Click(object sender, RoutedEventArgs e)
    {
        if (_adb is null || _busy) return;
        _busy = true;
        try
        {
            await _adb.ShellAsync("input keyevent 23", default, TimeSpan.FromSeconds(8));
            StatusText.Text = "Sent Install — watch the TV; it should start downloading. Click Refresh once it's done.";
        }
        finally { _busy = false; _ = PumpQueueAsync(); }
    }

    private static string FriendlyAppName(string pkg)
    {
        var p = pkg.ToLowerInvariant();
        if (p.Contains("netflix")) return "Netflix";
        if (p.Contains("dstv")) return "DStv";
        if (p.Contains("showmax")) return "Showmax";
        // Checks run in order and by substring, so the first match wins.
        if (p.Contains("amazon") || p.Contains("avod")) return "Prime Video";
        if (p.Contains("crunchyroll")) return "Crunchyroll";
        if (p.Contains("disney")) return "Disney+";
        if (p.Contains("youtube")) return "YouTube";
        if (p.Contains("spotify")) return "Spotify";
        if (p.Contains("apple")) return "Apple TV";
        if (p.Contains("tidal")) return "Tidal";
        if (p.Contains("plex")) return "Plex";
        if (p.Contains("hbo") || p.EndsWith(".max")) return "Max";
        // Fallback label is the last dotted segment with its first letter capitalised, e.g.
        // "com.foo.bar" gives "Bar"; an empty or one-character segment is returned unchanged.
        var last = pkg.Split('.').Last();
        if (last.Length <= 1) return last;
        return char.ToUpperInvariant(last[0]) + last[1..];
    }

    private void Layout_Back(object sender, RoutedEventArgs e) => _back();
    private void Layout_Next(object sender, RoutedEventArgs e) => _next();

    // matches the portal's GET /api/installer/apps {"apps":[pkgs]} — the hotel's required/visible targets
    private sealed record AppsResponse([property: JsonPropertyName("apps")] List<string> Apps);
}
