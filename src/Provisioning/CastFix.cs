using System.Text.RegularExpressions;
using HotelTvProvisioner.Adb;

namespace HotelTvProvisioner.Provisioning;

public static class CastFix
{
    public const string Pkg = "com.google.android.apps.mediashell";
    private const string Kiosk = "co.za.ixrofen.hoteldominate";

    /// AdbResult.ExitCode is -1 ONLY when the ADB TRANSPORT failed (offline,
    /// not found) — never a package-manager verdict.
    private static bool TransportFailed(AdbResult r) => r.ExitCode == -1;

    private static async Task<string> StateLineAsync(AdbClient adb, CancellationToken ct)
    {
        var d = await adb.ShellAsync(
            $"dumpsys package {Pkg} | grep -E " +
            "'enabled=|lastDisabledCaller|hidden=|suspended=|installed=|stopped=|versionName=' | head -8",
            ct, TimeSpan.FromSeconds(20));
        if (TransportFailed(d)) return "(unreachable)";
        var s = Squash(d.Stdout);
        return string.IsNullOrWhiteSpace(s) ? "(dumpsys returned nothing)" : s;
    }

    private static string Squash(string s)
    {
        var t = Regex.Replace((s ?? "").Trim(), @"\s+", " ");
        return t.Length <= 300 ? t : t[..300] + "…";
    }

    private static async Task<bool> IsHiddenAsync(AdbClient adb, CancellationToken ct)
    {
        var d = await adb.ShellAsync(
            $"dumpsys package {Pkg} | grep -m1 -oE 'hidden=(true|false)'",
            ct, TimeSpan.FromSeconds(20));
        if (TransportFailed(d)) return false;
        return d.Stdout.Contains("hidden=true");
    }

    public static async Task<CastState> ReadAsync(AdbClient adb, CancellationToken ct)
    {
        var r = await adb.ShellAsync(
            $"dumpsys package {Pkg} | grep -m1 -oE 'enabled=[0-9]'",
            ct, TimeSpan.FromSeconds(20));

        // Transport failure is Unknown, NOT Missing — "no package" would wrongly
        // tell the wizard to skip the whole fix on a flaky ADB link.
        if (TransportFailed(r)) return CastState.Unknown;

        var m = Regex.Match(r.Stdout, @"enabled=([0-9])");
        if (!m.Success)
        {
            // No usable state line. Decide absent vs unreadable via `pm list packages`.
            var list = await adb.ShellAsync("pm list packages " + Pkg, ct, TimeSpan.FromSeconds(15));
            if (TransportFailed(list)) return CastState.Unknown;
            // A package that is listed but gave no enabled= line is Unknown, not Missing; only an
            // absent listing means the receiver isn't installed.
            return list.Stdout.Contains(Pkg) ? CastState.Unknown : CastState.Missing;
        }
        var v = m.Groups[1].Value; // 0 default, 1 enabled, 2 disabled, 3 disabled-user, 4 disabled-until-used
        // 0 (default) and 1 both count as Enabled; every other digit, including the
        // disabled-until-used 4, counts as Disabled and is sent through the repair.
        return (v == "0" || v == "1") ? CastState.Enabled : CastState.Disabled;
    }

    /// <summary>
    /// Re-enable the receiver if the TV has it off. `pm enable` first; if that
    /// doesn't stick, a package reset for user 0; if the package is hidden,
    /// `pm unhide`; then pressing Enable on its Settings App-info page.
    /// </summary>
    /// <param name="quick">
    /// One settle pass instead of several — for callers where a miss is
    /// harmless because a later step repairs it.
    /// </param>
    public static async Task<CastResult> RepairAsync(AdbClient adb, string ipPort, Action<string> log, CancellationToken ct, bool quick = false)
    {
        var state = await ReadAsync(adb, ct);
        if (state == CastState.Enabled)
            return new CastResult(state, false, "Cast receiver already enabled.");
        if (state == CastState.Missing)
            return new CastResult(state, false, "This panel has no Google Cast receiver — nothing to repair.");
        if (state == CastState.Unknown)
            return new CastResult(state, false, "Couldn't reach the TV to read the Cast receiver state — casting NOT verified. Re-run once the TV is reachable, or check by hand: Settings → Apps → See all apps → Google Cast.");

        // THE STATE LINE, BEFORE TOUCHING ANYTHING: enabled/disabled, hidden,
        // and lastDisabledCaller (who turned it off).
        log("Cast receiver is disabled — repairing…");
        log($"Receiver state: {await StateLineAsync(adb, ct)}");

        var en = await adb.ShellAsync("pm enable --user 0 " + Pkg, ct, TimeSpan.FromSeconds(20));
        log($"pm enable → exit={en.ExitCode} {Squash(en.Combined)}");
        // The read-back decides success, not the exit code, because a zero exit does not prove the
        // state changed.
        if (await ReadAsync(adb, ct) == CastState.Enabled)
            return new CastResult(CastState.Enabled, true, "Cast receiver restored (pm enable).");
        log($"Receiver state after pm enable: {await StateLineAsync(adb, ct)}");

        // pm enable refused or didn't stick. Try a package reset for user 0
        // (pm uninstall --user 0 keeps the APK; install-existing brings it
        // back), logging what each command printed. Exit code is not success —
        // the read-back decides.
        var uninstall = await adb.ShellAsync("pm uninstall --user 0 " + Pkg, ct, TimeSpan.FromSeconds(25));
        var reinstate = await adb.ShellAsync("pm install-existing --user 0 " + Pkg, ct, TimeSpan.FromSeconds(25));
        log($"pm uninstall --user 0 → exit={uninstall.ExitCode} {Squash(uninstall.Combined)}; install-existing → exit={reinstate.ExitCode} {Squash(reinstate.Combined)}");
        log($"Receiver state after package reset: {await StateLineAsync(adb, ct)}");

        // Reconnect before the read-back; a failure here is harmless.
        try { await adb.ConnectAsync(ipPort, 2, ct); } catch { }
        if (await ReadAsync(adb, ct) == CastState.Enabled)
            return new CastResult(CastState.Enabled, true, "Cast receiver restored (package reset).");

        // A hidden receiver can't be switched back on until it is un-hidden.
        if (await IsHiddenAsync(adb, ct))
        {
            var u = await adb.ShellAsync("pm unhide " + Pkg, ct, TimeSpan.FromSeconds(20));
            log($"pm unhide → exit={u.ExitCode} {Squash(u.Combined)}");
            if (await IsHiddenAsync(adb, ct))
            {
                // Still hidden — defer to the "Check casting works" step near
                // the end of the run.
                log("Still hidden — Settings cannot show it yet; deferring to the end-of-run cast check.");
                return new CastResult(CastState.Disabled, false,
                    "Cast receiver is hidden until the app takes over as Device Owner. The \"Check casting works\" step near the end of this run repairs it.");
            }
            log("Un-hidden — the receiver is now visible to Settings, pressing while no kiosk is running.");
        }

        // Every press below stops the kiosk first (it sits on top of Settings
        // and would swallow the keys), opens Google Cast's App-info page, waits
        // for it to settle and sends the keys; the read-back decides.
        var pressed = false;
        var dumpedAfterPress = false;
        var enabled = false;

        // FIRST: walk to the Enable row computed from a dump of the page.
        var screen = await InspectAppInfoScreenAsync(adb, 6, ct);
        log(screen.Describe());
        var walk = screen.KeysToEnable();
        // The quick mode makes one pass at 6 seconds; otherwise the walk is tried again at 10
        // seconds for TVs slow to draw the page. A null walk skips straight to the blind patterns.
        foreach (var settle in quick ? new[] { 6 } : new[] { 6, 10 })
        {
            if (walk is null) break;
            // The kiosk is stopped in the same shell line as the launch and the keys, so it has no
            // chance to come back to the front between them.
            await adb.ShellAsync(
                $"am force-stop {Kiosk}; " +
                 "am start -a android.settings.APPLICATION_DETAILS_SETTINGS -d package:" + Pkg + " >/dev/null 2>&1; " +
                $"sleep {settle}; {walk}",
                ct, TimeSpan.FromSeconds(30 + settle));
            pressed = true;
            await Task.Delay(2000, ct);
            if (await ReadAsync(adb, ct) == CastState.Enabled) { enabled = true; break; }
            // One shot of evidence, not one line per retry — the screen AFTER the
            // press is exactly when a TV that didn't repair has something to say.
            if (!dumpedAfterPress)
            {
                dumpedAfterPress = true;
                log("Screen AFTER pressing Enable: " + await DumpCurrentScreenAsync(adb, ct));
            }
            // Backs out of whatever screen the keys opened, so the next attempt starts from a
            // fresh App-info page and not a dialog.
            await adb.ShellAsync("input keyevent 4", ct, TimeSpan.FromSeconds(10)); // back out of whatever the keys hit
            log($"Walked to Enable ({screen.EnableOffset()} rows) after {settle}s settle, still off — retrying…");
        }

        // FALLBACK: blind key patterns, repeated with longer settle times.
        string[] layouts =
        {
            "input keyevent 23",                          // button has focus already
            "input keyevent 20; input keyevent 23",
            "input keyevent 20; input keyevent 20; input keyevent 23",
            "input keyevent 19; input keyevent 23",       // button just above the focus
            "input keyevent 20; input keyevent 66",
            "input keyevent 66",
        };
        // Every layout is tried at each settle time before the wait is lengthened, so the full
        // fallback is up to 18 presses at 6, 10 and 15 seconds.
        foreach (var settle in quick ? new[] { 6 } : new[] { 6, 10, 15 })
        {
            // Skips the whole fallback when the computed walk already enabled the receiver.
            if (enabled) break;
            foreach (var seq in layouts)
            {
                await adb.ShellAsync(
                    $"am force-stop {Kiosk}; " +
                     "am start -a android.settings.APPLICATION_DETAILS_SETTINGS -d package:" + Pkg + " >/dev/null 2>&1; " +
                    $"sleep {settle}; {seq}",
                    ct, TimeSpan.FromSeconds(30 + settle));
                pressed = true;
                await Task.Delay(2000, ct);
                if (await ReadAsync(adb, ct) == CastState.Enabled) { enabled = true; break; }
                await adb.ShellAsync("input keyevent 4", ct, TimeSpan.FromSeconds(10));
            }
            if (enabled) break;
            log($"Cast receiver still off after {settle}s settle — retrying with a longer wait…");
        }

        var after = await ReadAsync(adb, ct);
        // The kiosk is relaunched on every path that reaches this point, whether or not the press
        // worked, because each press stopped it.
        await RestoreKioskAsync(adb, ct);
        if (after == CastState.Enabled && pressed)
            return new CastResult(after, true, "Cast receiver enabled. The end-of-run reboot lets it start advertising to phones.");
        if (after == CastState.Enabled)
            return new CastResult(after, true, "Cast receiver enabled.");
        // Pressed stays false only when quick gave no pass at all, which the loops above never
        // allow, so this message marks no press having been sent.
        if (!pressed)
            return new CastResult(after, false, "Couldn't find the Enable button on this TV's Settings screen. Fix by hand: TV Settings → Apps → See all apps → Google Cast → Enable, then reboot.");
        return new CastResult(after, false, "Pressed Enable but the TV still reports the Cast receiver as disabled. Try again, or fix by hand: Settings → Apps → See all apps → Google Cast → Enable.");
    }

    /// <summary>What's on the foreground window right now — a few node texts.
    /// Evidence for "pressed but nothing happened": if this still shows the
    /// App-info page, the Enable press didn't take; if it shows the kiosk, the
    /// Settings screen vanished mid-sequence.</summary>
    private static async Task<string> DumpCurrentScreenAsync(AdbClient adb, CancellationToken ct)
    {
        var r = await adb.ShellAsync(
            "uiautomator dump /sdcard/hoteltv-castfix-after.xml >/dev/null 2>&1; " +
            "cat /sdcard/hoteltv-castfix-after.xml; rm -f /sdcard/hoteltv-castfix-after.xml",
            ct, TimeSpan.FromSeconds(40));
        // A transport failure and an empty dump both give the same placeholder, so the log line is
        // never blank.
        if (TransportFailed(r) || string.IsNullOrWhiteSpace(r.Stdout))
            return "(no dump)";

        // Only the first 14 distinct non-blank texts are kept, enough to tell the App-info page
        // from the kiosk in one log line.
        var texts = Regex.Matches(r.Stdout, @"text=""([^""]*)""")
            .Select(m => m.Groups[1].Value)
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Distinct()
            .Take(14);
        return string.Join(", ", texts);
    }

    /// <summary>
    /// One diagnostic round: open Google Cast's App info page, dump its UI, and
    /// RETURN WHAT IT SAW — the visible row labels (in document order), the
    /// focused row, and which package's screen it actually was.
    /// </summary>
    private static async Task<AppInfoScreen> InspectAppInfoScreenAsync(AdbClient adb, int settleSec, CancellationToken ct)
    {
        // `am force-stop` the kiosk first so the App-info page isn't covered by it.
        var shell = "am force-stop " + Kiosk + "; " +
            "am start -a android.settings.APPLICATION_DETAILS_SETTINGS -d package:" + Pkg + " >/dev/null 2>&1; " +
            $"sleep {settleSec}; " +
            "uiautomator dump /sdcard/hoteltv-castfix.xml >/dev/null 2>&1; " +
            "cat /sdcard/hoteltv-castfix.xml; " +
            "rm -f /sdcard/hoteltv-castfix.xml";
        // The timeout adds the settle time to the dump budget, so a longer sleep never eats into
        // the time uiautomator gets.
        var r = await adb.ShellAsync(shell, ct, TimeSpan.FromSeconds(45 + settleSec));

        return ParseAppInfoDump(r.Stdout);
    }

    /// <summary>
    /// Reads an App-info uiautomator dump: the <c>package=</c> of the first node
    /// that has one (the captured window), every visible text/content-desc
    /// label in DOCUMENT ORDER with consecutive duplicates collapsed, and the
    /// first label at or after the focused node. Pure text in, pure value out.
    /// </summary>
    public static AppInfoScreen ParseAppInfoDump(string xml)
    {
        static string Attr(string node, string name)
        {
            var m = Regex.Match(node, @"\b" + name + @"=""([^""]*)""");
            // Only &amp; is decoded; other entities stay as written, so labels holding them will
            // not match "Enable" exactly.
            return m.Success ? m.Groups[1].Value.Replace("&amp;", "&") : "";
        }

        if (xml is null || !xml.Contains("<node"))
            return new AppInfoScreen(Array.Empty<string>(), null, null, Readable: false);

        var rows = new List<string>();       // visible labels, document order, deduped consecutively
        string? pkg = null;
        int focusedRow = -1;                 // index in rows of the row holding focus
        bool seenFocus = false;

        foreach (Match nm in Regex.Matches(xml, @"<node\b[^>]*>"))
        {
            var node = nm.Value;
            if (pkg is null)
            {
                var p = Attr(node, "package");
                if (p.Length > 0) pkg = p;
            }
            // Once focus is seen it stays set, so the focused row becomes the first labelled node
            // at or after the focused one, which may be a child label.
            if (!seenFocus && Attr(node, "focused") == "true") seenFocus = true;

            var label = Attr(node, "text");
            if (label.Length == 0) label = Attr(node, "content-desc");
            label = label.Trim();
            if (label.Length == 0) continue;

            // Collapsing consecutive repeats stops a row whose text and child text are equal from
            // counting twice and skewing the key count. Example: [Open, Open, Enable] becomes
            // [Open, Enable].
            if (rows.Count == 0 || rows[^1] != label) rows.Add(label);
            // Set only once, so later labels never move the focused row.
            if (seenFocus && focusedRow < 0) focusedRow = rows.Count - 1;
        }

        return new AppInfoScreen(rows, focusedRow >= 0 ? rows[focusedRow] : null, pkg, Readable: true);
    }

    /// <summary>
    /// Back out of Settings and relaunch the kiosk.
    /// </summary>
    private static async Task RestoreKioskAsync(AdbClient adb, CancellationToken ct)
    {
        await adb.ShellAsync("input keyevent 4", ct, TimeSpan.FromSeconds(10));
        await adb.ShellAsync($"monkey -p {Kiosk} -c android.intent.category.LAUNCHER 1", ct, TimeSpan.FromSeconds(20));
    }

    public enum CastState { Enabled, Disabled, Missing, Unknown }

    /// <param name="State">
    /// Cast-receiver state after the repair pass — Enabled is the success
    /// condition; the others are explained in <see cref="Message"/>.
    /// </param>
    /// <param name="Changed">True when this pass turned the receiver back on.</param>
    /// <param name="Message">Operator-facing detail.</param>
    public sealed record CastResult(CastState State, bool Changed, string Message);

    /// <summary>
    /// Everything one App-info screen dump teaches us.
    /// </summary>
    /// <param name="Rows">Visible labels in document order of the dump.</param>
    /// <param name="Focused">The row that held focus, or null when nothing was marked.</param>
    /// <param name="Pkg">The package of the WINDOW THAT WAS DUMPED (first node that has one) — the kiosk's when it took the screen back.</param>
    public sealed record AppInfoScreen(IReadOnlyList<string> Rows, string? Focused, string? Pkg, bool Readable)
    {
        /// <summary>
        /// Row index of "Enable", or -1 when the dump has no such row.
        /// </summary>
        private int EnableIdx()
        {
            for (int i = 0; i < Rows.Count; i++)
                if (string.Equals(Rows[i], "Enable", StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        private int FocusedIdx()
        {
            if (Focused is null) return -1;
            // Matches by label, so with repeated non-adjacent labels this finds the first one,
            // which may not be the row that held focus.
            for (int i = 0; i < Rows.Count; i++)
                if (Rows[i] == Focused) return i;
            return -1;
        }

        /// <summary>Rows from the focused row to Enable (negative = above). Null when either is unknown.</summary>
        public int? EnableOffset()
        {
            int e = EnableIdx(), f = FocusedIdx();
            // Positive means Enable is below the focus. Example: focus at row 2 and Enable at row
            // 5 gives 3 DPAD_DOWN presses, then DPAD_CENTER.
            return (e >= 0 && f >= 0) ? e - f : null;
        }

        /// <summary>
        /// Key sequence that walks focus to Enable and presses it, or null when
        /// the dump did not expose enough to know where Enable is. The caller
        /// falls back to the blind patterns in that case.
        /// </summary>
        public string? KeysToEnable()
        {
            var off = EnableOffset();
            // An offset of 0 gives just the DPAD_CENTER press; offsets beyond 12 rows return null
            // so the caller uses the blind patterns.
            if (off is null || Math.Abs(off.Value) > 12) return null; // beyond this we're blind
            var key = off > 0 ? "input keyevent 20" : "input keyevent 19"; // DPAD_DOWN / DPAD_UP
            return string.Join("; ", Enumerable.Repeat(key, Math.Abs(off.Value)).Append("input keyevent 23")); // DPAD_CENTER
        }

        /// <summary>One operator-readable line describing what the dump showed.</summary>
        public string Describe()
        {
            if (!Readable) return "App-info screen: could not read the UI (uiautomator dump gave nothing).";
            // Checked before the rows, because a dump of the kiosk has no App-info rows to report.
            if (Pkg == Kiosk)
                return "App-info screen: the kiosk had taken the screen back before the dump.";
            var rows = "[" + string.Join(", ", Rows.Take(14)) + "]";
            var f = Focused is not null ? "; focused on \"" + Focused + "\"" : "; no focused row";
            var o = EnableOffset();
            var e = o is null ? "; no Enable row visible" : $"; Enable is {o} row(s) away";
            return $"App-info screen ({Pkg ?? "?"}): rows {rows}{f}{e}";
        }
    }
}
