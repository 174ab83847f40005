using System.Text.RegularExpressions;
using HotelTvProvisioner.Adb;

namespace HotelTvProvisioner.Provisioning;

/// <summary>
/// Runs the provisioning sequence against a connected TV and reports progress
/// step-by-step. Each step has a user-facing label and a backend state.
/// </summary>
public sealed class ProvisionScript
{
    private readonly AdbClient _adb;
    private readonly ProvisionerState _state;
    private readonly IProgress<ProvisionStepStatus>? _stepProgress;
    private readonly IProgress<string>? _log;
    private readonly InstallerTelemetry? _telemetry;
    private readonly Func<string, Task<bool>>? _askOperator;
    private const string Package = "co.za.ixrofen.hoteldominate";
    private const string DeviceAdmin = "co.za.ixrofen.hoteldominate/.HotelDeviceAdmin";
    private const string MainActivity = "co.za.ixrofen.hoteldominate/.MainActivity";

    public ProvisionScript(AdbClient adb, ProvisionerState state, IProgress<ProvisionStepStatus>? stepProgress = null, IProgress<string>? log = null, InstallerTelemetry? telemetry = null, Func<string, Task<bool>>? askOperator = null)
    {
        _adb = adb; _state = state; _stepProgress = stepProgress; _log = log;
        _telemetry = telemetry;
        _askOperator = askOperator;
    }

    private void Report(ProvisionStepStatus s)
    {
        _stepProgress?.Report(s);
        _telemetry?.Step(s.Name, s.State.ToString().ToUpperInvariant(), s.Detail);
    }

    public async Task<ProvisionResult> RunAsync(CancellationToken ct = default)
    {
        if (_state.SelectedDevice is null)
            throw new InvalidOperationException("No device selected.");

        // Set the target before the first call so every adb command in this run goes to the
        // selected TV.
        _adb.Target = _state.SelectedDevice.IpPort;
        var steps = new List<ProvisionStepStatus>();
        ProvisionStepStatus Start(string name)
        {
            var step = new ProvisionStepStatus { Name = name, State = StepState.Running };
            steps.Add(step);
            Report(step);
            return step;
        }

        // Empty until pre-registration reads an ID. The ID check and the online check both depend
        // on it being non-empty.
        string registeredHwid = "";
        bool registeredHwidWasAppScoped = false;
        try
        {
            var connectStep = Start("Connect to TV");
            var link = await _adb.ConnectWithDetailAsync(_state.SelectedDevice.IpPort, 3, ct);
            if (!link.Success)
            {
                connectStep.State = StepState.Failed;
                connectStep.Detail = link.InstallerAdvice;
                Report(connectStep);
                return Fail(steps, connectStep.Detail);
            }
            connectStep.State = StepState.Ok;
            Report(connectStep);

            // Fresh-check happens BEFORE any app-state changes.
            //
            // A signed-in account blocks `dpm set-device-owner`, so an account
            // present at wizard time means the TV cannot be locked down and the
            // only answer is to remove the account (or reset the TV) and start
            // over. Guests would otherwise inherit another guest's account data.
            //
            // When Atrium is ALREADY the device owner this gate must not
            // fire: once set, accounts no longer block anything, so a re-run
            // on an owned TV just repairs it as it is.
            var freshCheckStep = Start("Check the TV is factory-fresh");
            // When Atrium already owns the device, accounts are counted only to report them; the
            // gate below is skipped entirely. Every return path before set-device-owner leaves the
            // app state unchanged.
            if (await IsDeviceOwnerAppAsync(ct))
            {
                var owned = (await SignedInAccountsAsync(ct)).Count;
                freshCheckStep.State = StepState.Ok;
                freshCheckStep.Detail = $"Atrium is already Device Owner, so accounts cannot block " +
                             $"anything: this run repairs the TV as it is" +
                             (owned > 0 ? $" ({owned} account(s) present, left alone)." : ".");
            }
            else
            {
            var accounts = await SignedInAccountsAsync(ct);
            if (accounts.Count > 0)
            {
                // Leave the TV in a usable state: bring up the account screen so
                // the installer can remove the account with the remote. Best-effort;
                // a failure here must not mask the real stop reason below.
                try
                {
                    // Stop the kiosk first so it cannot cover the settings screen opened next.
                    await _adb.ShellAsync($"am force-stop {Package}",
                        ct, TimeSpan.FromSeconds(5));
                    var settingsOpen = await _adb.ShellAsync(
                        "am start -a android.settings.SYNC_SETTINGS", ct, TimeSpan.FromSeconds(5));
                    // Some TV images have no sync settings screen. `am start` then prints an
                    // error, so the general settings screen is opened instead.
                    if (settingsOpen.Combined.Contains("Error", StringComparison.OrdinalIgnoreCase))
                        await _adb.ShellAsync(
                            "am start -a android.settings.SETTINGS", ct, TimeSpan.FromSeconds(5));
                }
                catch (Exception ex)
                {
                    AppLog.Write("PROVISION", "could not open Accounts settings: " + ex.Message);
                }

                freshCheckStep.State = StepState.Failed;
                freshCheckStep.Detail =
                    "This TV has an account signed in (" + string.Join(", ", accounts) + ") " +
                    "and Atrium is not yet Device Owner, which that account blocks.\n\n" +
                    "The TV's Accounts screen has been opened for you: remove every account with " +
                    "the remote, then run this wizard again.\n\n" +
                    "If an account cannot be removed: Settings → Device Preferences → Reset → " +
                    "Factory data reset, and do not sign in to anything afterwards.\n\n" +
                    "Nothing else on the TV has been changed.";
                Report(freshCheckStep);
                return Fail(steps, freshCheckStep.Detail);
            }
            freshCheckStep.State = StepState.Ok;
            freshCheckStep.Detail = "No accounts signed in — Device Owner can be set.";
            } // end of the factory-fresh gate (skipped once Atrium is device owner)
            Report(freshCheckStep);

            // Skip-install optimisation: if the TV is already at or above the EC2 APK's
            // versionCode, we don't need to download + reinstall. Just confirm device-owner
            // is intact and continue with the lockdown / Cast / registration flow.
            var versionStep = Start("Check latest app version");
            var installedCode = await InstalledVersionCodeAsync(ct);
            VersionMetadata meta;
            try { meta = await ApkDownloader.FetchMetadataAsync(ct); }
            catch (Exception ex)
            {
                versionStep.State = StepState.Failed;
                versionStep.Detail = ex.Message;
                Report(versionStep);
                return Fail(steps, ex.Message);
            }

            DownloadedApk? apk = null;
            // InstalledVersionCodeAsync returns -1 when the app is missing or unreadable. That is
            // always below any real versionCode, so those cases take the download path.
            if (installedCode >= meta.VersionCode)
            {
                versionStep.State = StepState.Ok;
                versionStep.Detail = $"TV already on v{meta.Version} (code {installedCode}) — skipping download + install.";
            }
            else
            {
                // Integer MiB, for example 52,428,800 bytes shows as 50 MB. An APK under 1 MiB
                // shows as 0 MB.
                var sizeMb = meta.Size / 1024 / 1024;
                // installedCode > 0 separates an upgrade from a first install, where the code is
                // -1.
                versionStep.Detail = installedCode > 0
                    ? $"Updating {installedCode} → {meta.VersionCode} — 0% of {sizeMb} MB"
                    : $"Downloading v{meta.Version} ({meta.VersionCode}) — 0% of {sizeMb} MB";
                Report(versionStep);
                // A progress callback can repeat the same percentage, so only a rise is reported.
                // Progress<T> runs the callback on the captured context, so lastPct is not updated
                // by two callbacks at once.
                int lastPct = -1;
                var downloadProgress = new Progress<double>(fraction =>
                {
                    var pct = (int)(fraction * 100);
                    if (pct <= lastPct) return;
                    lastPct = pct;
                    versionStep.Detail = installedCode > 0
                        ? $"Updating {installedCode} → {meta.VersionCode} — {pct}% of {sizeMb} MB"
                        : $"Downloading v{meta.Version} ({meta.VersionCode}) — {pct}% of {sizeMb} MB";
                    Report(versionStep);
                });
                try
                {
                    apk = await ApkDownloader.FetchLatestAsync(_log, downloadProgress, ct);
                    versionStep.State = StepState.Ok;
                    versionStep.Detail = $"v{apk.Metadata.Version} ({apk.Metadata.VersionCode}) ready to install.";
                }
                catch (Exception ex)
                {
                    versionStep.State = StepState.Failed;
                    versionStep.Detail = ex.Message;
                    Report(versionStep);
                    return Fail(steps, ex.Message);
                }
            }
            Report(versionStep);

            // Disable setup wizard EARLY — before any other adb-shell work
            // that might time out — so the next reboot is already clean.
            var setupWizardStep = Start("Disable Android setup wizard");
            // These settings mark setup as finished. Without them, the TV's own first-run wizard
            // could take over the screen on the next reboot.
            await _adb.ShellAsync("settings put global device_provisioned 1", ct);
            await _adb.ShellAsync("settings put secure user_setup_complete 1", ct);
            await _adb.ShellAsync("settings put secure tv_user_setup_complete 1", ct);
            await _adb.ShellAsync("pm disable-user --user 0 com.google.android.tvsetup", ct);
            await _adb.ShellAsync("pm disable-user --user 0 com.google.android.setupwizard", ct);
            if (_state.Brand == TvBrand.Tcl)
                await _adb.ShellAsync("pm disable-user --user 0 com.android.tv.settings.setupwraith", ct);

            // Disable package verification flags. On non-Google TV images the
            // verifier daemon hangs forever waiting for a Google endpoint that
            // never responds. Disabling these flags permits `pm install` over
            // ADB without going through the verification chain.
            await _adb.ShellAsync("settings put global package_verifier_enable 0", ct);
            await _adb.ShellAsync("settings put global package_verifier_user_consent -1", ct);
            await _adb.ShellAsync("settings put secure package_verifier_user_consent -1", ct);
            await _adb.ShellAsync("settings put global upload_apk_enable 0", ct);
            await _adb.ShellAsync("settings put global verifier_verify_adb_installs 0", ct);

            setupWizardStep.State = StepState.Ok;
            Report(setupWizardStep);

            // ---- Cast Receiver (Chromecast) repair --------------------------
            // Factory TVs can ship with the Google Cast Receiver disabled, which
            // is the usual reason casting doesn't work on a fresh-looking TV.
            // Never fatal: a failed repair must not stop provisioning.
            var castRepairStep = Start("Restore Google Cast Receiver");
            try
            {
                var castResult = await CastFix.RepairAsync(
                    _adb, _state.SelectedDevice.IpPort,
                    m => { castRepairStep.Detail = m; Report(castRepairStep); AppLog.Write("PROVISION", m); }, ct);
                // Missing counts as Ok because there is no receiver to repair; only a receiver
                // that is present but not enabled is a warning.
                castRepairStep.State = castResult.State == CastFix.CastState.Enabled
                       || castResult.State == CastFix.CastState.Missing
                    ? StepState.Ok : StepState.Warn;
                castRepairStep.Detail = castResult.Message;
                AppLog.Write("PROVISION", $"Cast receiver: {castResult.State} (changed={castResult.Changed}) — {castResult.Message}");
            }
            catch (Exception rex)
            {
                castRepairStep.State = StepState.Warn;
                castRepairStep.Detail = "Could not check the Cast Receiver: " + rex.Message;
                AppLog.Write("PROVISION", "Cast restore failed (non-fatal): " + rex.Message);
            }
            Report(castRepairStep);

            // Reconnect — the Cast repair can drop the adb connection, and every
            // step after this point needs a live link.
            try { await _adb.ConnectAsync(_state.SelectedDevice.IpPort, 3, ct); }
            catch (Exception rex) { AppLog.Write("PROVISION", "post-cast reconnect: " + rex.Message); }

            // ---- Friendly Cast device name ---------------------------------
            // Setting the device name makes each TV show up as "TCL TV 101" /
            // "TCL TV 101 reception" etc in the guest's Cast picker.
            if (!string.IsNullOrWhiteSpace(_state.RoomNumber))
            {
                // A null role counts as primary, and any unknown role gets no suffix. A location,
                // when given, replaces the role suffix rather than adding to it.
                var roleSuffix = (_state.TvRole ?? "primary").ToLowerInvariant() switch
                {
                    "secondary" => " (2nd)",
                    "tertiary" => " (3rd)",
                    _ => "",
                };
                var friendlyName = $"{(_state.Brand == TvBrand.Tcl ? "TCL" : "Skyworth")} TV {_state.RoomNumber}" +
                    (string.IsNullOrWhiteSpace(_state.Location) ? roleSuffix : $" {_state.Location.Trim()}");
                var castNameStep = Start($"Set Cast device name to \"{friendlyName}\"");
                try
                {
                    // The quoted name goes through `adb shell` and then the device shell, so
                    // characters like quotes or $ in a room or location must be escaped.
                    var quoted = EscapeShellArg(friendlyName);
                    await _adb.ShellAsync($"settings put global device_name {quoted}", ct);
                    // Some devices read the Bluetooth name instead — set both.
                    await _adb.ShellAsync($"settings put secure bluetooth_name {quoted}", ct);
                    castNameStep.State = StepState.Ok;
                    castNameStep.Detail = $"Guests will see \"{friendlyName}\" in their Cast picker.";
                }
                catch (Exception ex)
                {
                    castNameStep.State = StepState.Warn;
                    castNameStep.Detail = $"Could not set friendly name: {ex.Message}";
                    AppLog.Write("PROVISION", $"Cast name set failed (non-fatal): {ex.Message}");
                }
                Report(castNameStep);
            }

            var installStep = Start("Install Atrium app");
            // apk is null only when the version check found the installed build current.
            if (apk is null)
            {
                installStep.State = StepState.Ok;
                installStep.Detail = "Already on the latest build — nothing to install.";
                Report(installStep);
            }
            else
            {
                // -r replaces the installed app and keeps its data, so a re-run keeps the kiosk's
                // stored settings. Success is judged from the "Success" text in the output, not
                // from the exit status.
                var installArgs = $"install -r \"{apk.LocalPath}\"";
                var install = await _adb.RunTargetedAsync(installArgs, ct, TimeSpan.FromMinutes(3));
                // One retry for the first-call reliability issue we saw with the Skyworth panels.
                if (!install.Combined.Contains("Success", StringComparison.OrdinalIgnoreCase))
                {
                    AppLog.Write("PROVISION", $"install attempt 1 failed: {FirstLine(install.Combined)} — reconnecting for retry");
                    installStep.Detail = "First install attempt failed — if the TV is showing an \"Allow USB debugging?\" prompt, accept it with the remote (tick Always allow). Retrying…";
                    Report(installStep);
                    // A reconnect failure is ignored here because the retry itself shows whether
                    // the link is back.
                    try { await _adb.ConnectAsync(_state.SelectedDevice.IpPort, 3, ct); } catch { }
                    install = await _adb.RunTargetedAsync(installArgs, ct, TimeSpan.FromMinutes(3));
                }
                // Two failed attempts stop the run before any device-owner change.
                if (!install.Combined.Contains("Success", StringComparison.OrdinalIgnoreCase))
                {
                    installStep.State = StepState.Failed;
                    installStep.Detail = $"APK install failed. {FirstLine(install.Combined)}";
                    Report(installStep);
                    return Fail(steps, installStep.Detail);
                }
                installStep.State = StepState.Ok;
                Report(installStep);
            }

            // --- Save WiFi to the TV NOW, while we can still guarantee a live ADB link. ---
            //
            // The lockdown steps below can drop the adb TCP link, so the credential
            // is written here while adb is definitely fresh, and the link is
            // re-established afterwards.
            if (!_state.SkipWifi
                && !string.IsNullOrWhiteSpace(_state.WifiSsid)
                && !string.IsNullOrWhiteSpace(_state.WifiPassword))
            {
                var wifiSaveStep = Start("Save WiFi to the TV (before lockdown)");
                try
                {
                    await _adb.ShellAsync("svc wifi enable", ct, TimeSpan.FromSeconds(5));
                    // Give the WiFi subsystem a beat to settle before sending shell commands.
                    await Task.Delay(TimeSpan.FromMilliseconds(1500), ct);
                    await _adb.ShellAsync(
                        $"cmd wifi add-network {EscapeShellArg(_state.WifiSsid)} wpa2 {EscapeShellArg(_state.WifiPassword)}",
                        ct, TimeSpan.FromSeconds(10));
                    // Connecting bounces the WiFi link and can take adb down with it,
                    // so skip connect-network when the TV is already on the target
                    // SSID — add-network alone has persisted the credential.
                    // `cmd wifi status` reports the device's link state directly.
                    var onTarget = false;
                    try
                    {
                        var status = await _adb.ShellAsync(
                            "cmd wifi status", ct, TimeSpan.FromSeconds(5));
                        // This is a plain substring test, so an SSID that is contained in another
                        // network's name also counts as "on target".
                        onTarget = status.Combined.Contains(
                            _state.WifiSsid, StringComparison.Ordinal);
                    }
                    catch (Exception ex)
                    {
                        AppLog.Write("PROVISION", $"wifi status check failed (assuming not connected): {ex.Message}");
                    }
                    if (onTarget)
                    {
                        AppLog.Write("PROVISION",
                            $"already on \"{_state.WifiSsid}\" — skipping connect-network (would bounce adb)");
                    }
                    else
                    {
                        await _adb.ShellAsync(
                            $"cmd wifi connect-network {EscapeShellArg(_state.WifiSsid)} wpa2 {EscapeShellArg(_state.WifiPassword)}",
                            ct, TimeSpan.FromSeconds(10));
                    }
                    await Task.Delay(TimeSpan.FromMilliseconds(1500), ct);
                    var list = await _adb.ShellAsync("cmd wifi list-networks", ct, TimeSpan.FromSeconds(10));
                    // Stdout only: an error printed to stderr that echoes the SSID must not count
                    // as a saved network.
                    var found = list.Stdout.Contains(_state.WifiSsid, StringComparison.Ordinal);
                    wifiSaveStep.State = found ? StepState.Ok : StepState.Warn;
                    wifiSaveStep.Detail = found
                        ? $"WiFi \"{_state.WifiSsid}\" saved before lockdown — the TV should stay connected."
                        : "WiFi didn't confirm as saved yet — it is re-written and verified again after lockdown.";
                }
                catch (Exception ex)
                {
                    AppLog.Write("PROVISION", $"pre-lockdown WiFi save failed (non-fatal): {ex.Message}");
                    wifiSaveStep.State = StepState.Warn;
                    wifiSaveStep.Detail = "Couldn't pre-save WiFi — it is re-written after lockdown.";
                }

                // connect-network can drop the adb session; re-establish it
                // before anything else talks to the device.
                try
                {
                    // Five tries here, against three elsewhere, because the TV may be re-joining
                    // WiFi.
                    var reconnect = await _adb.ConnectWithDetailAsync(
                        _state.SelectedDevice.IpPort, 5, ct);
                    AppLog.Write("PROVISION", reconnect.Success
                        ? "adb link re-established after the WiFi step"
                        : $"adb link NOT re-established after the WiFi step ({reconnect.Status}) — later steps may fail");
                    // Only an Ok result is downgraded. A warning already set keeps its own detail.
                    if (!reconnect.Success && wifiSaveStep.State == StepState.Ok)
                    {
                        wifiSaveStep.State = StepState.Warn;
                        wifiSaveStep.Detail += " The TV dropped off adb while reconnecting to WiFi; it may have taken a new IP address.";
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Write("PROVISION", $"post-WiFi reconnect failed (non-fatal): {ex.Message}");
                }
                Report(wifiSaveStep);
            }
            var ownerStep = Start("Set Atrium as Device Owner");
            // Idempotent shortcut — if Atrium is already device owner from a
            // previous provisioning pass, skip the whole clear-then-set dance.
            // Clearing GMS while a device owner is already set can wedge the OS
            // in a boot loop that only a factory reset recovers.
            var alreadyOwner = await IsDeviceOwnerAppAsync(ct);
            if (alreadyOwner)
            {
                ownerStep.State = StepState.Ok;
                ownerStep.Detail = "Already device owner — skipped.";
            }
            else
            {
                // GMS is cleared only when Atrium is not yet owner. The check above keeps this
                // from running on an owned TV.
                await _adb.ShellAsync("pm clear com.google.android.gms", ct);
                var ownerSet = await _adb.ShellAsync(
                    $"dpm set-device-owner {DeviceAdmin}",
                    ct, TimeSpan.FromSeconds(30));
                var combined = ownerSet.Combined;
                AppLog.Write("PROVISION", $"dpm set-device-owner result: {combined.Replace('\n', '|')}");
                // Ownership is judged from output text, matched case-insensitively. The 30 s
                // timeout allows for slow panels applying device policy.
                if (combined.Contains("Success", StringComparison.OrdinalIgnoreCase))
                {
                    ownerStep.State = StepState.Ok;
                }
                else if (IsAlreadyOwnerError(combined))
                {
                    // dpm set-device-owner refuses with an explanatory error if the
                    // package is ALREADY device owner — but occasionally the isOwner
                    // check above slips through (e.g. transient state right after a
                    // reboot). Treat that explicit error as success too; we then
                    // verify again at the very end before declaring provisioning done.
                    ownerStep.State = StepState.Ok;
                    ownerStep.Detail = "Already device owner (detected via set-device-owner reject) — skipped.";
                    AppLog.Write("PROVISION", "Treating set-device-owner error as 'already owner' and continuing");
                }
                else
                {
                    ownerStep.State = StepState.Failed;
                    ownerStep.Detail = "Device owner could not be set. This usually means a Google account is signed in. Factory-reset the TV (Settings > Device Preferences > Reset) and run this wizard again.";
                    Report(ownerStep);
                    return Fail(steps, ownerStep.Detail);
                }
            }
            Report(ownerStep);

            // Give the device-policy change time to settle, then reconnect, since the link can
            // drop after ownership changes.
            await Task.Delay(TimeSpan.FromSeconds(4), ct);
            await _adb.ConnectAsync(_state.SelectedDevice.IpPort, attempts: 3, ct: ct);

            var launcherStep = Start("Set Atrium as the home launcher");
            await _adb.ShellAsync($"cmd package set-home-activity {MainActivity}", ct);

            // Disable competing launchers as belt-and-braces. Each call tolerated failure
            // (some packages aren't installed).
            foreach (var comp in CompetingLaunchers)
                await _adb.ShellAsync($"pm disable-user --user 0 {comp}", ct);

            await _adb.ShellAsync($"dumpsys deviceidle whitelist +{Package}", ct);
            await _adb.ShellAsync($"appops set {Package} APP_AUTO_START allow", ct);
            await _adb.ShellAsync($"appops set {Package} APP_ASSOC_START allow", ct);
            await _adb.ShellAsync($"appops set {Package} SYSTEM_ALERT_WINDOW allow", ct);
            // Survive an accidental Power+Vol-Up by the guest.
            await _adb.ShellAsync("settings put secure accessibility_shortcut_enabled 0", ct);

            // --- Kill any screen reader already running, and stop it coming back. ---
            //
            // A screen reader running on the kiosk UI leaves the remote unable
            // to interact with the TV. Keep only Atrium's own accessibility
            // services and switch every other one off.
            try
            {
                var r = await _adb.ShellAsync("settings get secure enabled_accessibility_services", ct);
                var services = r.Stdout.Trim();
                // The secure setting can read "null" when never set. Both that and empty mean no
                // services are enabled, so there is nothing to strip.
                if (!string.IsNullOrEmpty(services) && services != "null")
                {
                    // Keep OUR own service, remove everything else.
                    var list = services.Split(':', StringSplitOptions.RemoveEmptyEntries);
                    // Services are kept by package prefix, so every Atrium service survives. The
                    // list is rewritten only if something was dropped.
                    var keep = list.Where(x => x.StartsWith(
                        Package + "/")).ToArray();
                    if (keep.Length != list.Length)
                    {
                        await _adb.ShellAsync(
                            "settings put secure enabled_accessibility_services \"" +
                                string.Join(":", keep) + "\"", ct);
                        // With no service left, the accessibility master switch is turned off as
                        // well.
                        if (keep.Length == 0)
                            await _adb.ShellAsync(
                                "settings put secure accessibility_enabled 0", ct);
                        // Make it take effect now rather than on next service restart.
                        await _adb.ShellAsync(
                            "am force-stop com.google.android.marvin.talkback", ct);
                        AppLog.Write("PROVISION", "screen reader was on ('" + services + "'), switched off");
                        launcherStep.Detail = "A screen reader (TalkBack) was on - switched it off.";
                    }
                }
            }
            catch (Exception ex) { AppLog.Write("PROVISION", "screen-reader check failed (non-fatal): " + ex.Message); }

            // Switch off automatic Android OTA updates: hotel TVs must not change
            // underneath the kiosk. The value is read back to confirm it stuck.
            try
            {
                await _adb.ShellAsync("settings put global ota_disable_automatic_update 1", ct);
                var verify = await _adb.ShellAsync("settings get global ota_disable_automatic_update", ct);
                AppLog.Write("PROVISION", $"ota_disable_automatic_update={verify.Stdout.Trim()}");
                // Any readback other than exactly "1", including an empty one, is reported on the
                // launcher step but does not fail it.
                if (verify.Stdout.Trim() != "1")
                    launcherStep.Detail = (launcherStep.Detail + $" Could not switch off automatic Android updates (read back '{verify.Stdout.Trim()}').").Trim();
            }
            catch (Exception ex) { AppLog.Write("PROVISION", $"ota setting failed (non-fatal): {ex.Message}"); }

            // Grant the remote-management + diagnostics permissions explicitly
            // with `pm grant`, then read the package dump back to see which ones
            // the panel actually accepted.
            try
            {
                string[] managementGrants = {
                    "android.permission.WRITE_SECURE_SETTINGS",
                    "android.permission.PACKAGE_USAGE_STATS",
                    "android.permission.DUMP",
                };
                foreach (var p in managementGrants)
                    await _adb.ShellAsync($"pm grant {Package} {p}", ct);
                var grantCheck = await _adb.ShellAsync(
                    $"dumpsys package {Package} | grep -E '(WRITE_SECURE_SETTINGS|PACKAGE_USAGE_STATS|android.permission.DUMP): granted'", ct);
                var dump = grantCheck.Stdout;
                // Example: "android.permission.DUMP" is matched as "DUMP: granted=true" in the
                // dump. A permission without that exact text is listed as refused.
                var missed = managementGrants
                    .Where(p => !dump.Contains(p[(p.LastIndexOf('.') + 1)..] + ": granted=true"))
                    .Select(p => p[(p.LastIndexOf('.') + 1)..]).ToArray();
                AppLog.Write("PROVISION", "remote-management grants: " +
                    (missed.Length == 0 ? "all granted" : "NOT granted: " + string.Join(", ", missed)));
                if (missed.Length != 0)
                    launcherStep.Detail = (launcherStep.Detail + " Remote-management permissions refused: " +
                        string.Join(", ", missed) + ".").Trim();
            }
            catch (Exception ex) { AppLog.Write("PROVISION", "remote-management grants failed (non-fatal): " + ex.Message); }

            // The launcher step is always Ok here. Refused grants and update settings show up only
            // in its detail, and the final verification decides the outcome.
            launcherStep.State = StepState.Ok;
            Report(launcherStep);

            // GET_USAGE_STATS is an appop, not a runtime permission, so it is set
            // with `appops set` in every addressing form and then read back.
            var usageAccessStep = Start("Grant usage-access permission (app tracking)");
            try
            {
                // Three addressing forms are sent because panels accept different ones. Only the
                // final `appops get` readback decides the result.
                await _adb.ShellAsync(
                    $"appops set {Package} GET_USAGE_STATS allow", ct);
                await _adb.ShellAsync(
                    $"appops set {Package} android:get_usage_stats allow", ct);
                await _adb.ShellAsync(
                    $"appops set --uid {Package} GET_USAGE_STATS allow", ct);
                var verify = await _adb.ShellAsync($"appops get {Package} GET_USAGE_STATS", ct);
                // A readback containing "allow" anywhere, in any case, counts as granted.
                var granted = verify.Combined.Contains("allow", StringComparison.OrdinalIgnoreCase);
                usageAccessStep.State = granted ? StepState.Ok : StepState.Warn;
                usageAccessStep.Detail = granted
                    ? "Usage access granted."
                    : "This panel refused the usage-access permission. The TV will work, but the portal cannot show which app a guest is watching and App Usage stays empty for this room. Grant it on the TV under Settings > Apps > Special access > Usage access, then re-run.";
                AppLog.Write("PROVISION", $"Usage access: granted={granted} — readback: {verify.Combined.Trim()}");
            }
            catch (Exception ex)
            {
                usageAccessStep.State = StepState.Warn;
                usageAccessStep.Detail = "Could not confirm usage access: " + ex.Message;
                AppLog.Write("PROVISION", "Usage access check failed (non-fatal): " + ex.Message);
            }
            Report(usageAccessStep);

            var tvSettingsStep = Start($"Configure {_state.Brand} TV settings (sleep, HDMI-CEC, power)");
            await ConfigureTvSettingsAsync(_state.Brand, ct);
            tvSettingsStep.State = StepState.Ok;
            Report(tvSettingsStep);

            // --- Sharpen the display --------------------------------------------------
            // If the UI renders below the panel's native resolution (capped at 1080p),
            // raise it to match and pick the nearest standard density so the layout
            // stays the same while text gets sharper.
            var displayStep = Start("Sharpen display (match UI resolution to panel)");
            try { var (sharpState, sharpDetail) = await ApplyDisplayFixAsync(ct); displayStep.State = sharpState; displayStep.Detail = sharpDetail; }
            catch (Exception ex) { displayStep.State = StepState.Warn; displayStep.Detail = "Display check skipped: " + ex.Message; }
            Report(displayStep);

            // Ensure adbd comes back up after every reboot — without this,
            // a power cut mid-install would orphan the TV until someone
            // re-ran the wizard by hand.
            var networkAdbStep = Start("Keep Network ADB on after reboot");
            // persist.* properties survive a reboot. Port 5555 is the one this tool connects to
            // after the reboot.
            await _adb.ShellAsync("setprop persist.adb.tcp.port 5555", ct);
            networkAdbStep.State = StepState.Ok;
            Report(networkAdbStep);

            // The broadcast needs at least a room or a customer. The URL, room and customer extras
            // are each sent only when present.
            if (!string.IsNullOrWhiteSpace(_state.RoomNumber) || !string.IsNullOrWhiteSpace(_state.CustomerId))
            {
                var roomStep = Start(string.IsNullOrWhiteSpace(_state.RoomNumber)
                    ? $"Link TV to customer {_state.CustomerName}"
                    : $"Set room {_state.RoomNumber}{(string.IsNullOrWhiteSpace(_state.CustomerName) ? "" : $" ({_state.CustomerName})")}");
                var extras = new List<string>();
                if (!string.IsNullOrWhiteSpace(_state.CastServerUrl))
                    extras.Add($"--es url {EscapeShellArg(_state.CastServerUrl)}");
                if (!string.IsNullOrWhiteSpace(_state.RoomNumber))
                    extras.Add($"--es room {EscapeShellArg(_state.RoomNumber)}");
                if (!string.IsNullOrWhiteSpace(_state.CustomerId))
                    extras.Add($"--es customer {EscapeShellArg(_state.CustomerId)}");
                await _adb.ShellAsync($"am broadcast -a co.za.ixrofen.SET_CAST {string.Join(' ', extras)}", ct);
                roomStep.State = StepState.Ok;
                Report(roomStep);
            }

            // --- Pre-register the TV with the portal BEFORE rebooting it ---
            //
            // If we know the device's hardware ID now (via adb) and can record the
            // binding server-side, the TV boots straight to "online" state with no
            // QR-code pairing flow.
            //
            // This is OPTIONAL and never fatal: if the portal is unreachable
            // or the hardware ID read fails, the kiosk falls back to its
            // QR-code pairing on first boot.
            if (!string.IsNullOrWhiteSpace(_state.CustomerId)
                && !string.IsNullOrWhiteSpace(_state.RoomNumber))
            {
                var preRegisterStep = Start("Pre-register TV with the portal (skips QR pairing)");
                try
                {
                    var hw = await HardwareId.ReadDetailedAsync(_adb, ct);
                    AppLog.Write("REGISTER", $"hardwareId={hw.Hwid} appScoped={hw.IsAppScoped} customerId={_state.CustomerId} room={_state.RoomNumber}");

                    // An empty ID means no usable read. Nothing is registered, registeredHwid
                    // stays empty, and both the ID check and the online check are skipped later.
                    if (string.IsNullOrWhiteSpace(hw.Hwid))
                    {
                        preRegisterStep.State = StepState.Warn;
                        preRegisterStep.Detail = "Could not read the TV's hardware ID — QR pairing will still appear on first boot.";
                    }
                    else
                    {
                        // Kept for the pre-reboot ID check and the online check. These run only
                        // when this is non-empty.
                        registeredHwid = hw.Hwid;
                        registeredHwidWasAppScoped = hw.IsAppScoped;
                        var regResult = await PortalRegistration.RegisterAsync(
                            hw.Hwid, _state.CustomerId, _state.RoomNumber, _state.TvRole, ct, _state.Location);
                        const string fallbackIdNote =
                            " Couldn't read the TV's own device ID, so this used a fallback ID that the TV may not match — the wizard checks and repairs it before the reboot.";
                        // A registration that succeeded on a fallback ID is still a warning,
                        // because the TV may report a different ID after boot.
                        preRegisterStep.State = regResult.Ok
                            ? (hw.IsAppScoped ? StepState.Ok : StepState.Warn)
                            : StepState.Warn;
                        preRegisterStep.Detail = regResult.Ok && !hw.IsAppScoped
                            ? regResult.Message + fallbackIdNote
                            : regResult.Message;
                        // Adopt the canonical customer name the portal returned.
                        if (regResult.Ok && !string.IsNullOrWhiteSpace(regResult.CustomerName))
                            _state.CustomerName = regResult.CustomerName;
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Write("REGISTER", $"Pre-register failed: {ex.GetType().Name}: {ex.Message}");
                    preRegisterStep.State = StepState.Warn;
                    preRegisterStep.Detail = "Couldn't reach the portal to pre-register — QR pairing will still appear on first boot. Detail: " + ex.Message;
                }
                Report(preRegisterStep);
            }

            // Bounce the kiosk so it re-reads SharedPreferences and renders.
            await _adb.ShellAsync($"am force-stop {Package}", ct);
            await Task.Delay(TimeSpan.FromMilliseconds(500), ct);

            var launchStep = Start("Launch Atrium app");
            await LaunchAppAsync(launchStep, ct);
            Report(launchStep);

            var verifyStep = Start("Verify provisioning");
            await Task.Delay(TimeSpan.FromSeconds(3), ct);
            // Reconnect first: the link may have dropped during the earlier steps,
            // and a transient offline state here would falsely report failure.
            try { await _adb.ConnectAsync(_state.SelectedDevice.IpPort, 8, ct); }
            catch (Exception ex) { AppLog.Write("PROVISION", $"Pre-verify reconnect failed: {ex.Message}"); }

            var ownerOk = await IsDeviceOwnerAppAsync(ct);
            // resolve-activity returns an EMPTY string when adb is offline.
            // Retry once after a reconnect so an offline link isn't reported as
            // a failed provisioning.
            var homeCheck = (await _adb.ShellAsync(
                "cmd package resolve-activity -a android.intent.action.MAIN -c android.intent.category.HOME",
                ct)).Stdout;
            // An empty answer is taken as adb being offline, not as a wrong launcher. Both checks
            // are redone once after a reconnect.
            if (string.IsNullOrWhiteSpace(homeCheck))
            {
                AppLog.Write("PROVISION", "Verify: homeCheck empty — adb likely still offline, retrying");
                await Task.Delay(TimeSpan.FromSeconds(4), ct);
                try { await _adb.ConnectAsync(_state.SelectedDevice.IpPort, 4, ct); }
                catch (Exception ex) { AppLog.Write("PROVISION", $"Second reconnect failed: {ex.Message}"); }
                ownerOk = await IsDeviceOwnerAppAsync(ct);
                homeCheck = (await _adb.ShellAsync(
                    "cmd package resolve-activity -a android.intent.action.MAIN -c android.intent.category.HOME",
                    ct)).Stdout;
            }
            // The home check passes only if the resolved activity names the Atrium package.
            var homeOk = homeCheck.Contains(Package);
            AppLog.Write("PROVISION", $"Verify: ownerOk={ownerOk} homeOk={homeOk} homeCheck={homeCheck.Replace('\n', '|')}");

            if (ownerOk && homeOk)
            {
                verifyStep.State = StepState.Ok;
                verifyStep.Detail = "Device owner ✓  Home launcher ✓";
                Report(verifyStep);

                // --- Now that the TV is fully configured, make casting ACTUALLY work. ---
                //
                // Every prerequisite of the Cast framework is now in place — package
                // enabled, device owner, home launcher, WiFi saved — so the repair can
                // report honestly whether the receiver is enabled.
                var castCheckStep = Start("Check casting works");
                try
                {
                    var castResult = await CastFix.RepairAsync(
                        _adb, _state.SelectedDevice.IpPort,
                        m => { castCheckStep.Detail = m; Report(castCheckStep); AppLog.Write("PROVISION", m); }, ct,
                        quick: _askOperator is not null);
                    castCheckStep.State = castResult.State == CastFix.CastState.Enabled
                           || castResult.State == CastFix.CastState.Missing
                        ? StepState.Ok : StepState.Warn;
                    castCheckStep.Detail = castResult.Message;
                    AppLog.Write("PROVISION", $"Cast final check: {castResult.State} (changed={castResult.Changed}) — {castResult.Message}");
                }
                catch (Exception ex)
                {
                    castCheckStep.State = StepState.Warn;
                    castCheckStep.Detail = "Couldn't verify casting: " + ex.Message;
                    AppLog.Write("PROVISION", "Cast final check failed (non-fatal): " + ex.Message);
                }
            // Last chance: open the Cast app's settings screen on the TV and ask
            // the operator to press Enable with the remote, then check again.
            // Asked at most twice; skipping leaves the TV as provisioning left it.
            if (castCheckStep.State == StepState.Warn && _askOperator is not null)
            {
                // Each pass re-opens the app-details screen, since the previous press may have
                // moved focus or closed it.
                for (int pressAttempt = 1; pressAttempt <= 2; pressAttempt++)
                {
                    await _adb.ShellAsync($"am force-stop {Package}", ct);
                    await _adb.ShellAsync(
                        $"am start -a android.settings.APPLICATION_DETAILS_SETTINGS -d package:{CastFix.Pkg}", ct);
                    var done = await _askOperator(
                        "Casting could not be enabled automatically on this TV.\n\n" +
                        "The Google Cast screen is now OPEN on the TV.\n\n" +
                        "On the TV remote: move down to \"Enable\" and press OK.\n\n" +
                        "Then click Yes here and I will check it.");
                    // Declining ends the loop at once. The TV is left as it is and the step stays
                    // a warning.
                    if (!done)
                    {
                        AppLog.Write("PROVISION", "Operator skipped the manual cast enable.");
                        break;
                    }
                    var castNow = await CastFix.ReadAsync(_adb, ct);
                    AppLog.Write("PROVISION", $"Manual cast enable attempt {pressAttempt}: {castNow}");
                    if (castNow == CastFix.CastState.Enabled)
                    {
                        castCheckStep.State = StepState.Ok;
                        castCheckStep.Detail = "Cast receiver enabled by hand on the TV. The reboot below makes it start advertising.";
                        break;
                    }
                    castCheckStep.Detail = pressAttempt == 1
                        ? "Still disabled — the press may not have landed. Try once more."
                        : "Still disabled after two tries. This panel's firmware is refusing to enable the Cast receiver.";
                }
                // Key code 4 is Back, which leaves the settings screen. Monkey then brings the
                // kiosk back to the front however the loop ended.
                await _adb.ShellAsync("input keyevent 4", ct);
                await _adb.ShellAsync($"monkey -p {Package} -c android.intent.category.LAUNCHER 1", ct);
            }
            Report(castCheckStep);

                // Persist WiFi credentials so the kiosk reconnects without re-entry
                // after a power cycle. The shell UID can save them directly through
                // the WiFi subsystem; the result is verified with list-networks
                // rather than trusting the command output.
                if (_state.SkipWifi)
                {
                    // WIRED (Ethernet) deployment: the TV is on the network over
                    // the cable, so no WiFi credentials are written.
                    var skip = Start("WiFi step skipped (wired TV)");
                    skip.State = StepState.Ok;
                    skip.Detail = "Operator selected Skip — this TV is on Ethernet, no WiFi credentials written.";
                    Report(skip);
                }
                else if (!string.IsNullOrWhiteSpace(_state.WifiSsid) && !string.IsNullOrWhiteSpace(_state.WifiPassword))
                {
                    var wifiPersistStep = Start($"Persist WiFi credentials ({_state.WifiSsid})");
                    try
                    {
                        await _adb.ShellAsync("svc wifi enable", ct, TimeSpan.FromSeconds(5));
                        await Task.Delay(TimeSpan.FromSeconds(2), ct);

                        var addResult = await _adb.ShellAsync(
                            $"cmd wifi add-network {EscapeShellArg(_state.WifiSsid)} wpa2 {EscapeShellArg(_state.WifiPassword)}",
                            ct, TimeSpan.FromSeconds(10));
                        AppLog.Write("PROVISION", $"cmd wifi add-network: {addResult.Combined.Replace('\n', '|')}");

                        var connectResult = await _adb.ShellAsync(
                            $"cmd wifi connect-network {EscapeShellArg(_state.WifiSsid)} wpa2 {EscapeShellArg(_state.WifiPassword)}",
                            ct, TimeSpan.FromSeconds(10));
                        AppLog.Write("PROVISION", $"cmd wifi connect-network: {connectResult.Combined.Replace('\n', '|')}");

                        // The 2 s pause lets the saved network appear in list-networks before it
                        // is checked.
                        await Task.Delay(TimeSpan.FromSeconds(2), ct);
                        var verify = await _adb.ShellAsync("cmd wifi list-networks", ct, TimeSpan.FromSeconds(10));
                        AppLog.Write("PROVISION", $"cmd wifi list-networks: {verify.Combined.Replace('\n', '|')}");

                        if (verify.Stdout.Contains(_state.WifiSsid, StringComparison.Ordinal))
                        {
                            wifiPersistStep.State = StepState.Ok;
                            wifiPersistStep.Detail = $"WiFi credentials for {_state.WifiSsid} persisted and verified at system level.";
                        }
                        else
                        {
                            wifiPersistStep.State = StepState.Warn;
                            wifiPersistStep.Detail = $"WiFi credentials reported saved but \"{_state.WifiSsid}\" did not appear in the persisted network list afterwards. After provisioning completes, set the WiFi password manually on the TV (Settings → Network → Wi-Fi → choose the network → enter password). The TV will then come up online on every reboot.";
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLog.Write("PROVISION", $"WiFi persist failed (non-fatal): {ex.Message}");
                        wifiPersistStep.State = StepState.Warn;
                        wifiPersistStep.Detail = "Couldn't persist WiFi credentials — set them manually on the TV (Settings → Network → Wi-Fi) after the wizard completes. Detail: " + ex.Message;
                    }
                    Report(wifiPersistStep);
                }

                // ---- Bind the TV to its own, correctly identified, ID --------
                // If the registration used a fallback ID, read the TV's app-scoped
                // ID again now and repair the portal binding when it differs.
                // A repair that fails is reported as a warning — provisioning
                // always lets the TV restart.
                if (!string.IsNullOrWhiteSpace(registeredHwid)
                    && !string.IsNullOrWhiteSpace(_state.CustomerId)
                    && !string.IsNullOrWhiteSpace(_state.RoomNumber))
                {
                    var idStep = Start("Confirm the TV's pairing ID");
                    try
                    {
                        var hw = await HardwareId.ReadDetailedAsync(_adb, ct);
                        // Only an app-scoped read can correct the binding; a shell-scoped one may
                        // not match what the kiosk reports.
                        if (string.IsNullOrWhiteSpace(hw.Hwid) || !hw.IsAppScoped)
                        {
                            idStep.State = StepState.Warn;
                            idStep.Detail = "Couldn't read the TV's own device ID, so the pairing was left on the fallback ID. If the TV stays on the \"Waiting for the installer\" screen, run the installer against it again.";
                        }
                        else if (string.Equals(hw.Hwid, registeredHwid, StringComparison.OrdinalIgnoreCase))
                        {
                            idStep.State = StepState.Ok;
                            idStep.Detail = $"Pairing ID matches the TV ({hw.Hwid}).";
                        }
                        else
                        {
                            AppLog.Write("VERIFY", $"pre-reboot hwid repair {registeredHwid} -> {hw.Hwid}");
                            var fixedUp = await PortalRegistration.FixHwidAsync(
                                registeredHwid, hw.Hwid, _state.CustomerId, _state.RoomNumber, ct, _state.Location);
                            if (fixedUp)
                            {
                                registeredHwid = hw.Hwid;
                                registeredHwidWasAppScoped = true;
                                idStep.State = StepState.Ok;
                                idStep.Detail = $"Repaired the pairing: the TV uses {hw.Hwid}, not the ID we first registered.";
                            }
                            else
                            {
                                idStep.State = StepState.Warn;
                                idStep.Detail = $"The TV's device ID ({hw.Hwid}) differs from the registered one and the portal wouldn't accept the correction. Run the installer against this TV again.";
                            }
                        }
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception ex)
                    {
                        AppLog.Write("VERIFY", "pre-reboot hwid check failed (non-fatal): " + ex.Message);
                        idStep.State = StepState.Warn;
                        idStep.Detail = "Couldn't confirm the TV's pairing ID: " + ex.Message;
                    }
                    Report(idStep);
                }

                // Final step — reboot the TV so it boots cleanly under device policy.
                var rebootStep = Start("Reboot the TV (final clean-up)");
                try
                {
                    AppLog.Write("PROVISION", "Issuing adb reboot");
                    // RunTargetedAsync, not ShellAsync, is used here, with a short 5 s timeout
                    // because the link drops as the TV goes down.
                    await _adb.RunTargetedAsync("reboot", ct, TimeSpan.FromSeconds(5));
                    rebootStep.State = StepState.Ok;
                    rebootStep.Detail = "TV is rebooting. It will come back up in ~30 s on the Atrium home screen.";
                }
                catch (Exception ex)
                {
                    AppLog.Write("PROVISION", $"Reboot adb call failed: {ex.Message}");
                    rebootStep.State = StepState.Warn;
                    rebootStep.Detail = "Couldn't send reboot command. The TV is still fully provisioned — you can power-cycle it manually if it stays on a black screen.";
                }
                Report(rebootStep);

                // Don't declare success until the kiosk has actually come back online
                // on the registered hwid.
                if (!string.IsNullOrWhiteSpace(registeredHwid))
                {
                    var onlineStep = Start("Verify TV is online with the portal");
                    var verify = await VerifyOnlineAsync(
                        registeredHwid, registeredHwidWasAppScoped, TimeSpan.FromSeconds(90), ct);
                    onlineStep.State = verify.State;
                    onlineStep.Detail = verify.Detail;
                    Report(onlineStep);
                    // Only a Failed online check fails the run. A TV with no pre-registration
                    // succeeds without this wait.
                    if (verify.State == StepState.Failed)
                        return Fail(steps, verify.Detail);
                }

                return new ProvisionResult { Success = true, Steps = steps };
            }

            // Reached only when device owner or home launcher did not verify. Nothing after the
            // verification ran.
            verifyStep.State = StepState.Failed;
            verifyStep.Detail = $"Device owner: {(ownerOk ? "OK" : "NOT SET")}  Home launcher: {(homeOk ? "OK" : "NOT SET")}";
            Report(verifyStep);
            var reason = BuildPartialFailureMessage(ownerOk, homeOk);
            AppLog.Write("PROVISION", $"Verify failed: ownerOk={ownerOk} homeOk={homeOk}");
            return Fail(steps, reason);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return Fail(steps, "Cancelled by operator.");
        }
        catch (OperationCanceledException ex)
        {
            return Fail(steps, $"Timed out: {ex.Message}");
        }
        catch (Exception ex)
        {
            return Fail(steps, ex.Message);
        }
    }

    /// <summary>
    /// Verify outcome after the pre-reboot registration. Returns Ok when the TV has
    /// connected to the portal with the registered hwid; Failed otherwise (with a
    /// message that sets the right expectation for the operator).
    /// </summary>
    private sealed record VerifyOutcome(StepState State, string Detail);

    /// <summary>
    /// Verifies the TV reconnected with the ID the wizard registered. Beyond
    /// polling for that hwid it does two repairs:
    ///
    /// - If the portal reports the TV connected under an alternate id
    ///   (<c>ConnectedAlternates</c>), it heals the registration to that id
    ///   immediately instead of waiting out the timeout.
    /// - Periodically reads the TV's own app-scoped hwid over adb and heals
    ///   the registration to that.
    /// </summary>
    private async Task<VerifyOutcome> VerifyOnlineAsync(
        string registeredHwid,
        bool hwidWasAppScoped,
        TimeSpan budget,
        CancellationToken ct)
    {
        // The budget is measured against wall-clock time. Each pass waits 1 s plus the time the
        // portal call takes, so 90 s covers somewhat fewer than 90 polls.
        var deadline = DateTime.UtcNow + budget;
        var poll = TimeSpan.FromSeconds(1);

        string currentHwid = registeredHwid;
        int adbHealAttempts = 0;
        // A fallback (non-app-scoped) registration is more likely to be wrong, so the first ADB
        // read of the TV's own ID comes after 10 s instead of 30 s.
        DateTime nextAdbHealAttempt = DateTime.UtcNow.AddSeconds(
            hwidWasAppScoped ? 30 : 10);

        while (DateTime.UtcNow < deadline)
        {
            if (ct.IsCancellationRequested) break;
            // Task.Delay throws on cancellation. The resulting OperationCanceledException reaches
            // the caller, where RunAsync reports "Cancelled by operator".
            await Task.Delay(poll, ct);

            // A null result is treated as "no answer this pass": the loop simply polls again, and
            // neither heal path runs.
            var v = await PortalRegistration.VerifyAsync(currentHwid, _state.SelectedDevice?.IpPort ?? "", ct);
            if (v is not null)
            {
                if (v.Connected)
                {
                    AppLog.Write("VERIFY", $"TV online with registered hwid {currentHwid} — done");
                    return new VerifyOutcome(StepState.Ok,
                        $"TV is online with the portal — room {v.RoomNumber} ({v.CustomerId}).");
                }

                // The portal reports the TV connected under a different id: heal
                // the registration to the id the TV actually holds and verify that.
                if (!string.IsNullOrWhiteSpace(_state.CustomerId)
                    && !string.IsNullOrWhiteSpace(_state.RoomNumber)
                    && v.ConnectedAlternates.FirstOrDefault() is { } alternate
                    && !string.IsNullOrWhiteSpace(alternate)
                    && !string.Equals(alternate, currentHwid, StringComparison.OrdinalIgnoreCase))
                {
                    AppLog.Write("VERIFY", $"socket alternate {alternate} reported for {currentHwid} — healing registration");
                    if (await PortalRegistration.FixHwidAsync(
                            currentHwid, alternate, _state.CustomerId, _state.RoomNumber, ct, _state.Location))
                    {
                        currentHwid = alternate;
                        AppLog.Write("VERIFY", $"registration healed from socket alternate; continuing verification on {currentHwid}");
                        // `continue` skips the ADB rescue for this pass. The next poll checks the
                        // newly bound ID first.
                        continue;
                    }
                    AppLog.Write("VERIFY", $"portal refused the socket-alternate correction for {alternate} — falling back to the ADB rescue");
                }

                // Periodic ADB rescue: up to three times, ask the TV which hwid it
                // really uses and re-register if that differs from what we registered.
                if (adbHealAttempts < 3 && DateTime.UtcNow >= nextAdbHealAttempt)
                {
                    adbHealAttempts++;
                    nextAdbHealAttempt = DateTime.UtcNow.AddSeconds(18);
                    var healed = await TryHealHwidFromRunningKioskAsync(currentHwid, ct);
                    if (!string.IsNullOrWhiteSpace(healed) &&
                        !string.Equals(healed, currentHwid, StringComparison.OrdinalIgnoreCase))
                    {
                        AppLog.Write("VERIFY", $"registration healed from ADB read; continuing verification on {healed}");
                        currentHwid = healed;
                        // Give the next /verify pass a margin to confirm the
                        // new registration before we re-read the TV again.
                        nextAdbHealAttempt = DateTime.UtcNow.AddSeconds(30);
                    }
                }
            }
        }

        // This is the only Failed outcome. Cancellation leaves the loop by the break above, and
        // the caller's cancellation token decides what is reported then.
        return new VerifyOutcome(
            StepState.Failed,
            "Provisioning succeeded on the TV but after 90 seconds it still hasn't " +
            "connected back to the portal. If the TV is still booting (showing the " +
            "manufacturer logo or a black screen), wait until the Atrium home screen " +
            "appears, then click Refresh on the dashboard — it should show up. " +
            "If the TV is on the home screen but still not appearing: check the TV's " +
            "network connection (Settings → Network) or the Ethernet cable.");
    }

    /// <summary>
    /// Connect to the TV over ADB, read its current app-scoped hwid, and patch
    /// the portal's registration if the TV is actually using a different id
    /// than what we registered.
    ///
    /// Returns the new hwid on successful heal (so the caller can keep
    /// polling against the right id), or null if the rescue was skipped
    /// or its repair attempt failed.
    /// </summary>
    private async Task<string?> TryHealHwidFromRunningKioskAsync(
        string currentRegisteredHwid, CancellationToken ct)
    {
        // Returning null means "no change". The caller then keeps polling on the ID it already
        // has.
        if (_state.SelectedDevice is null) return null;
        // Without a customer and a room there is no registration to repair.
        if (string.IsNullOrWhiteSpace(_state.CustomerId) ||
            string.IsNullOrWhiteSpace(_state.RoomNumber))
        {
            return null;
        }

        try
        {
            AppLog.Write("VERIFY",
                $"ADB hwid rescue attempt for {_state.SelectedDevice.IpPort} (current registration {currentRegisteredHwid})");

            var link = await _adb.ConnectWithDetailAsync(
                _state.SelectedDevice.IpPort, attempts: 3, ct: ct);
            if (!link.Success)
            {
                AppLog.Write("VERIFY",
                    $"ADB hwid rescue skipped: reconnect failed ({link.Status}: {link.Detail.Replace('\n', '|')})");
                return null;
            }
            // Re-pin the adb target after reconnecting, because later shell calls go to whatever
            // Target holds.
            _adb.Target = _state.SelectedDevice.IpPort;

            // Only an app-scoped id is trusted for a repair; a shell-scoped
            // read may not be what the kiosk itself reports.
            var hw = await HardwareId.ReadDetailedAsync(_adb, ct);
            if (string.IsNullOrWhiteSpace(hw.Hwid))
            {
                AppLog.Write("VERIFY", "ADB hwid rescue skipped: kiosk returned an empty hwid");
                return null;
            }
            if (!hw.IsAppScoped)
            {
                AppLog.Write("VERIFY",
                    $"ADB hwid rescue skipped: read only shell-scoped hwid {hw.Hwid}");
                return null;
            }
            // A case-insensitive match means the registration is already right. Null is returned
            // so the caller does not switch IDs.
            if (string.Equals(hw.Hwid, currentRegisteredHwid, StringComparison.OrdinalIgnoreCase))
            {
                AppLog.Write("VERIFY",
                    $"ADB hwid rescue: app-scoped hwid already matches registration ({hw.Hwid})");
                return null;
            }

            AppLog.Write("VERIFY",
                $"ADB hwid rescue: repairing registration {currentRegisteredHwid} -> {hw.Hwid}");
            var fixedUp = await PortalRegistration.FixHwidAsync(
                currentRegisteredHwid,
                hw.Hwid,
                _state.CustomerId,
                _state.RoomNumber,
                ct,
                _state.Location);
            // The new ID is returned only when the portal accepted the correction. On refusal the
            // caller keeps verifying the old binding.
            return fixedUp ? hw.Hwid : null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (OperationCanceledException ex)
        {
            AppLog.Write("VERIFY", "ADB hwid rescue timed out (non-fatal): " + ex.Message);
            return null;
        }
        catch (Exception ex)
        {
            AppLog.Write("VERIFY",
                "ADB hwid rescue failed (non-fatal): " + ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }

    private async Task LaunchAppAsync(ProvisionStepStatus step, CancellationToken ct)
    {
        // Three launch methods, each verified via dumpsys before declaring success.
        AppLog.Write("LAUNCH", "Attempt 1: am start -n MainActivity");
        await _adb.ShellAsync($"am start -n {MainActivity}", ct);
        // Each attempt waits 2 s before checking, so all three missing costs at least 6 s plus the
        // command time.
        if (await isOnForeground()) { step.State = StepState.Ok; step.Detail = "Launched."; return; }

        AppLog.Write("LAUNCH", "Attempt 2: am start HOME intent");
        await _adb.ShellAsync("am start -a android.intent.action.MAIN -c android.intent.category.HOME", ct);
        if (await isOnForeground()) { step.State = StepState.Ok; step.Detail = "Launched via HOME intent."; return; }

        AppLog.Write("LAUNCH", "Attempt 3: monkey -p");
        await _adb.ShellAsync($"monkey -p {Package} --pct-syskeys 0 -c android.intent.category.LAUNCHER 1", ct);
        if (await isOnForeground()) { step.State = StepState.Ok; step.Detail = "Launched via monkey."; return; }

        step.State = StepState.Warn;
        step.Detail = "App was installed and set as launcher, but didn't come to the foreground. Press Home on the TV remote — it should appear. If not, reboot the TV.";
        AppLog.Write("LAUNCH", "All launch methods missed; warned");

        async Task<bool> isOnForeground()
        {
            await Task.Delay(TimeSpan.FromSeconds(2), ct);
            var result = await _adb.ShellAsync(
                "dumpsys activity activities | grep -E 'mResumedActivity|mFocusedActivity|topResumedActivity'", ct);
            var stderr = result.Stderr ?? "";
            // "device offline" with empty stdout counts as launched. The final verification, not
            // this check, decides the result.
            if (string.IsNullOrWhiteSpace(result.Stdout) && stderr.Contains("device offline", StringComparison.OrdinalIgnoreCase))
            {
                AppLog.Write("LAUNCH", "foreground check: adb offline mid-call — treating as launched (verify will confirm)");
                try { await _adb.ConnectAsync(_state.SelectedDevice!.IpPort, 4, ct); }
                catch (Exception ex) { AppLog.Write("LAUNCH", "reconnect after offline failed: " + ex.Message); }
                return true;
            }
            // A match on the package anywhere in the resumed or focused activity lines counts as
            // foreground.
            var ok = result.Stdout.Contains(Package, StringComparison.OrdinalIgnoreCase);
            AppLog.Write("LAUNCH", $"foreground check ok={ok} stdout={result.Stdout.Replace('\n', '|')}");
            return ok;
        }
    }

    private async Task ConfigureTvSettingsAsync(TvBrand brand, CancellationToken ct)
    {
        // Always-on: disable screen timeout so the TV stays on for hotel TV usage.
        await _adb.ShellAsync("settings put system screen_off_timeout 2147483647", ct);
        // The value 3 is a bit mask meaning stay on while on AC power or USB.
        await _adb.ShellAsync("settings put global stay_on_while_plugged_in 3", ct);
        await _adb.ShellAsync("settings put global wifi_sleep_policy 0", ct);
        await _adb.ShellAsync("settings put global app_standby_enabled 0", ct);
        await _adb.ShellAsync("settings put secure screensaver_enabled 0", ct);
        await _adb.ShellAsync("settings put secure screensaver_activate_on_sleep 0", ct);
        await _adb.ShellAsync("settings put global low_power 0", ct);

        if (brand == TvBrand.Skyworth)
        {
            // HDMI-CEC disable — Skyworth panels were observed to self-suspend when CEC
            // detected no recognised HDMI source, even when device-owner + HDMI input.
            await _adb.ShellAsync("settings put global hdmi_control_enabled 0", ct);
            await _adb.ShellAsync("settings put global hdmi_control_auto_device_off_enabled 0", ct);
            await _adb.ShellAsync("settings put global hdmi_control_auto_wakeup_enabled 0", ct);
            await _adb.ShellAsync("settings put global hdmi_system_audio_control_enabled 0", ct);
            // Prevent panel-side auto-off when picture inactive or no input signal.
            await _adb.ShellAsync("settings put global power_picture_off 0", ct);
            await _adb.ShellAsync("settings put global no_signal_auto_power_off 0", ct);
            // Off picture/UI modes that auto-dim.
            await _adb.ShellAsync("settings put system picture_mode 0", ct);
        }
        else
        {
            // Other brands get only the CEC auto-off switch turned off; the rest of CEC is left
            // on.
            await _adb.ShellAsync("settings put global hdmi_control_auto_device_off_enabled 0", ct);
        }
    }

    /// <summary>
    /// Returns true if Atrium is currently the registered device owner on
    /// the TV. Three paths, tried in order:
    ///
    ///   Preferred: <c>cmd device_policy is-device-owner-app &lt;pkg&gt;</c>
    ///   — explicit yes/no, no parsing of free-text output.
    ///
    ///   Fallback for builds without that subcommand: <c>dpm list-owners</c>
    ///   and a match on the package name.
    ///
    ///   Last resort: the Device Owner section of <c>dumpsys device_policy</c>.
    /// </summary>
    private async Task<bool> IsDeviceOwnerAppAsync(CancellationToken ct)
    {
        var owner = await _adb.ShellAsync(
            $"cmd device_policy is-device-owner-app {Package}",
            ct, TimeSpan.FromSeconds(5));
        // Stdout and stderr are joined and trimmed. Only an exact "true" or "false" is trusted;
        // any other text falls through to the fallbacks.
        var ownerOut = (owner.Stdout + owner.Stderr).Trim();
        AppLog.Write("PROVISION", $"cmd device_policy is-device-owner-app: \"{ownerOut.Replace('\n', '|')}\"");

        if (ownerOut.Equals("true", StringComparison.OrdinalIgnoreCase))  return true;
        if (ownerOut.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;

        // 'cmd device_policy' unsupported on this OEM image, or the call
        // timed out. Fall back to dpm list-owners.
        var dpm = await _adb.ShellAsync("dpm list-owners", ct, TimeSpan.FromSeconds(5));
        var dpmOut = dpm.Stdout + "\n" + dpm.Stderr;
        // Only when dpm does not know list-owners is the dumpsys fallback used. Otherwise its
        // output is judged by a package-name match, and empty output means false.
        if (!dpmOut.Contains("Unknown command", StringComparison.OrdinalIgnoreCase) &&
            !dpmOut.Contains("unknown command 'list-owners'", StringComparison.OrdinalIgnoreCase))
        {
            AppLog.Write("PROVISION", $"dpm list-owners: \"{dpmOut.Replace('\n', '|')}\"");
            return IsAlreadyDeviceOwner(dpmOut);
        }

        // Last-resort fallback: parse dumpsys device_policy. The 'Device
        // Owner' section appears in the dump as
        //   Device Owner:
        //     admin=co.za.ixrofen.hoteldominate/.HotelDeviceAdmin,
        //     name=...
        // The match allows at most five lines between the header and the
        // package name so unrelated dump sections don't match.
        var dump = await _adb.ShellAsync("dumpsys device_policy",
                                         ct, TimeSpan.FromSeconds(10));
        AppLog.Write("PROVISION", $"dumpsys device_policy device-owner block: {ExtractDeviceOwnerSection(dump.Stdout).Replace('\n', '|')}");
        // Example: "Device Owner:" followed within five lines by the package name matches. The
        // package name appearing farther down, in another section, does not.
        return Regex.IsMatch(dump.Stdout,
            @"Device\s+Owner[^\n]*(\n[^\n]*){0,5}" + Regex.Escape(Package),
            RegexOptions.IgnoreCase);
    }

    private static string ExtractDeviceOwnerSection(string dumpsysOutput)
    {
        // This text is for logging only. The first 400 characters from the header are kept,
        // clamped to the string length.
        var idx = dumpsysOutput.IndexOf("Device Owner", StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return "(no Device Owner section found)";
        var end = Math.Min(idx + 400, dumpsysOutput.Length);
        return dumpsysOutput.Substring(idx, end - idx);
    }

    private static bool IsAlreadyDeviceOwner(string dpmListOwnersOutput)
    {
        // Empty output means no owner is listed, so it counts as not owner.
        if (string.IsNullOrWhiteSpace(dpmListOwnersOutput)) return false;
        // dpm list-owners output looks like:
        //   Device owner: admin=ComponentInfo{co.za.ixrofen.hoteldominate/.HotelDeviceAdmin}, ...
        // Check both the package name and the admin component path so either format matches.
        return dpmListOwnersOutput.Contains(Package, StringComparison.OrdinalIgnoreCase)
            || dpmListOwnersOutput.Contains(DeviceAdmin, StringComparison.OrdinalIgnoreCase)
            || dpmListOwnersOutput.Contains("HotelDeviceAdmin", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Detect dpm set-device-owner output that means "already owner" rather than
    /// "set failed". The exact wording varies by Android build; these are the
    /// known patterns.
    /// </summary>
    private static bool IsAlreadyOwnerError(string combinedOutput)
    {
        // Empty output is never taken as "already owner", so a silent failure is not treated as
        // success.
        if (string.IsNullOrWhiteSpace(combinedOutput)) return false;
        return combinedOutput.Contains("already has a device owner", StringComparison.OrdinalIgnoreCase)
            || combinedOutput.Contains("already a device owner", StringComparison.OrdinalIgnoreCase)
            || combinedOutput.Contains("device owner is already set", StringComparison.OrdinalIgnoreCase)
            || combinedOutput.Contains("Trying to set the device owner", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The caller's step list is returned as is, so the result includes the failed step and every
    /// step before it.
    /// </summary>
    private static ProvisionResult Fail(
        List<ProvisionStepStatus> steps,
        string reason)
        => new()
        {
            Success = false,
            FailureReason = reason,
            Steps = steps
        };

    private static string FirstLine(string s)
    {
        // Without a newline the whole string is returned; an empty string returns empty.
        var idx = s.IndexOf('\n');
        return idx < 0 ? s : s[..idx];
    }

    /// <summary>
    /// Read `wm density` output and bucket to a standard Android DPI bucket.
    /// `wm density` reports the override line first if set, then the
    /// physical density — both are accepted; we prefer the override.
    /// </summary>
    private static string DensityBucketFromWmDensity(string wmOutput)
    {
        int dpi = 0;
        foreach (var raw in wmOutput.Split('\n'))
        {
            // Match either "Physical density: 213" or "Override density: 213".
            var colon = raw.LastIndexOf(':');
            if (colon < 0) continue;
            var value = raw[(colon + 1)..].Trim();
            if (!int.TryParse(value, out var candidate)) continue;
            dpi = candidate;
            if (raw.Contains("Override", StringComparison.OrdinalIgnoreCase)) break;
        }

        return dpi switch
        {
            <= 0 => "xhdpi",
            <= 120 => "ldpi",
            <= 160 => "mdpi",
            <= 213 => "tvdpi",
            <= 240 => "hdpi",
            <= 320 => "xhdpi",
            <= 480 => "xxhdpi",
            _ => "xxxhdpi",
        };
    }

    /// <summary>
    /// Wrap a value as a double-quoted shell argument, escaping backslashes,
    /// double quotes, dollar signs and backticks so values with shell-special
    /// characters (e.g. in WiFi passwords) pass through unchanged.
    /// </summary>
    private static string EscapeShellArg(string? s)
    {
        // Example: pa$s"1 becomes "pa\$s\"1". Null becomes an empty quoted argument, so the shell
        // still sees an argument in that position.
        if (s is null) return "\"\"";
        var escaped = s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");
        return $"\"{escaped}\"";
    }

    private static string BuildPartialFailureMessage(bool ownerOk, bool homeOk)
    {
        // Neither check passed, so a factory reset is the only advice given.
        if (!ownerOk && !homeOk)
        {
            return
                "Provisioning didn't take effect. The TV needs a factory reset:\n" +
                "  1. On the TV remote: Settings → Device Preferences → Reset → Factory data reset\n" +
                "  2. Walk the OOBE again (language, WiFi, skip Google, Developer Options, Network ADB)\n" +
                "  3. Run this wizard again";
        }
        if (ownerOk && !homeOk)
        {
            return
                "Device owner is set but the Atrium app isn't the home launcher. " +
                "Try pressing the Home button on the remote — if Android asks which launcher to use, " +
                "pick \"Dominate Hotel TV\" and tick \"Always\". If that doesn't help, factory-reset the TV " +
                "and re-run this wizard.";
        }
        return
            "Home launcher is set but Device Owner failed to apply. This usually means a Google " +
            "account got signed in mid-provisioning. Factory-reset the TV (Settings → Device " +
            "Preferences → Reset) and run this wizard again — make sure to SKIP Google sign-in " +
            "during OOBE.";
    }

    /// <summary>
    /// Android account names signed into the TV (de-duplicated), read from
    /// `dumpsys account`.
    /// </summary>
    private async Task<List<string>> SignedInAccountsAsync(CancellationToken ct)
    {
        // The same account can match more than once in the dump. Each name is kept once, in
        // first-seen order, and an empty result means no accounts.
        var result = await _adb.ShellAsync("dumpsys account", ct, TimeSpan.FromSeconds(15));
        var names = new List<string>();
        foreach (Match m in Regex.Matches(result.Combined, @"Account \{name=([^,}]+), type=([^,}]+)\}"))
        {
            var n = m.Groups[1].Value.Trim();
            if (n.Length > 0 && !names.Contains(n)) names.Add(n);
        }
        return names;
    }

    private async Task<int> InstalledVersionCodeAsync(CancellationToken ct)
    {
        try
        {
            var result = await _adb.ShellAsync(
                $"dumpsys package {Package} | grep -m1 versionCode",
                ct, TimeSpan.FromSeconds(15));
            // Only the first versionCode line is read. A value too large for int makes int.Parse
            // throw, which the catch turns into -1.
            var m = Regex.Match(result.Combined, @"versionCode=(\d+)");
            return m.Success ? int.Parse(m.Groups[1].Value) : -1;
        }
        catch { return -1; }
    }

    private async Task<(StepState State, string Detail)> ApplyDisplayFixAsync(CancellationToken ct)
    {
        // Raise the UI to the panel's native resolution (at most 1080p) when it
        // renders below it, choosing the nearest standard density so the layout
        // stays the same. Reverts if the TV does not accept the change.
        int[] standardDpis = { 120, 160, 213, 240, 320, 480, 640 };
        var before = await ReadDisplayAsync();
        AppLog.Write("DISPLAY", $"diagnose: ui {before.UiWidth}x{before.UiHeight} @{before.Dpi} panel {before.PanelWidth}x{before.PanelHeight}");
        // Every zero here means a read failed. Going on would divide by UiHeight further down, or
        // aim for a 0×0 size, so the display is left untouched.
        if (before.UiWidth <= 0 || before.UiHeight <= 0 || before.Dpi <= 0 || before.PanelWidth <= 0)
            return (StepState.Warn, "Couldn't read the panel's native modes — display left untouched. If this TV looks blurry, re-run this wizard later.");

        // The cap means a 3840×2160 panel gets a 1920×1080 UI. The 1080p ceiling applies even when
        // the panel is larger.
        int targetW = Math.Min(before.PanelWidth, 1920);
        int targetH = Math.Min(before.PanelHeight, 1080);
        // Compare pixel areas, not widths and heights separately, so a UI that is already at or
        // above the capped panel size is never touched. The long casts keep the product of 7680 ×
        // 4320 values clear of int overflow.
        if ((long)before.UiWidth * before.UiHeight >= (long)targetW * targetH)
            return (StepState.Ok, $"Already sharp: UI {before.UiWidth}×{before.UiHeight} @{before.Dpi}dpi, panel {before.PanelWidth}×{before.PanelHeight}.");

        // Worked example: UI 1280×720 at 213 dpi on a 1920×1080 panel gives 213 × 1080 / 720 =
        // 319.5, which rounds to 320. Math.Round uses banker's rounding, so the .5 goes to the
        // even value. Scaling density by the same factor as the height keeps each element the same
        // fraction of the screen, which is why the layout does not change.
        int exactDpi = (int)Math.Round((double)before.Dpi * targetH / before.UiHeight);
        int targetD = exactDpi;
        int bestDiff = int.MaxValue;
        // Snap to the closest standard density only when it is within 10 dpi. Otherwise the exact
        // value is kept. For example, an exact value of 300 is 20 from 320, so 300 is applied as
        // is.
        foreach (var dpi in standardDpis)
        {
            int diff = Math.Abs(dpi - exactDpi);
            if (diff < bestDiff)
            {
                bestDiff = diff;
                if (diff <= 10) targetD = dpi;
            }
        }

        AppLog.Write("DISPLAY", $"apply {targetW}x{targetH} @{targetD}dpi");
        await _adb.ShellAsync($"wm size {targetW}x{targetH}", ct, TimeSpan.FromSeconds(10));
        await _adb.ShellAsync($"wm density {targetD}", ct, TimeSpan.FromSeconds(10));

        // The window manager needs a moment before the new size and density show up in `wm size`
        // and `wm density`. Reading back straight away could report the old values and trigger a
        // revert.
        await Task.Delay(TimeSpan.FromSeconds(2), ct);

        var after = await ReadDisplayAsync();
        // Only an exact readback of all three values counts as applied. Anything else, including a
        // TV that silently clamps the size, leads to both overrides being reset.
        if (after.UiWidth == targetW && after.UiHeight == targetH && after.Dpi == targetD)
            return (StepState.Ok, $"UI raised {before.UiWidth}×{before.UiHeight} @{before.Dpi} → {targetW}×{targetH} @{targetD}dpi (panel native) — same layout, sharper.");

        AppLog.Write("DISPLAY", $"readback mismatch (ui {after.UiWidth}x{after.UiHeight} @{after.Dpi}) — reverting");
        await _adb.ShellAsync("wm size reset", ct, TimeSpan.FromSeconds(10));
        await _adb.ShellAsync("wm density reset", ct, TimeSpan.FromSeconds(10));
        return (StepState.Warn, "The TV did not accept the forced resolution — reverted to its default (display unchanged).");

        async Task<(int UiWidth, int UiHeight, int Dpi, int PanelWidth, int PanelHeight)> ReadDisplayAsync()
        {
            var sizeOut = (await _adb.ShellAsync("wm size", ct, TimeSpan.FromSeconds(10))).Combined;
            var densityOut = (await _adb.ShellAsync("wm density", ct, TimeSpan.FromSeconds(10))).Combined;
            var displayOut = (await _adb.ShellAsync("dumpsys display", ct, TimeSpan.FromSeconds(15))).Combined;

            var physicalSize = ParseDisplaySize(sizeOut, "Physical size");
            var overrideSize = ParseDisplaySize(sizeOut, "Override size");
            var physicalDensity = ParseDisplayNumber(densityOut, "Physical density");
            var overrideDensity = ParseDisplayNumber(densityOut, "Override density");

            // The largest plausible mode listed by the display service is the panel's native one.
            int panelW = 0, panelH = 0;
            foreach (Match mode in Regex.Matches(displayOut, @"width=(\d+),\s*height=(\d+)"))
            {
                int w = int.Parse(mode.Groups[1].Value);
                int h = int.Parse(mode.Groups[2].Value);
                // Width 240–7680 and height 240–4320 filter out mode entries that are not real
                // screen sizes. The largest area in that range wins, ties keep the first seen, and
                // with no match both stay 0.
                if (w >= 240 && w <= 7680 && h >= 240 && h <= 4320 && (long)w * h > (long)panelW * panelH)
                {
                    panelW = w;
                    panelH = h;
                }
            }

            // An override size or density, if set, is what the UI actually renders at, so it takes
            // precedence over the physical value. Missing values come back as 0, which the caller
            // treats as unreadable.
            var ui = overrideSize ?? physicalSize ?? (0, 0);
            return (ui.Item1, ui.Item2, overrideDensity ?? physicalDensity.GetValueOrDefault(), panelW, panelH);
        }
    }

    /// <summary>
    /// Disabled with pm disable-user for user 0; packages that are not present only produce an
    /// error that is not checked.
    /// </summary>
    private static readonly string[] CompetingLaunchers =
    {
        "com.google.android.tvlauncher",
        "com.google.android.leanbacklauncher",
        "com.google.android.apps.tv.launcherx",
    };

    internal static (int, int)? ParseDisplaySize(string text, string label)
    {
        var m = Regex.Match(text, label + @":\s*(\d+)\s*x\s*(\d+)", RegexOptions.IgnoreCase);
        if (!m.Success) return null;
        return (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
    }

    internal static int? ParseDisplayNumber(string text, string label)
    {
        var m = Regex.Match(text, label + @":\s*(\d+)", RegexOptions.IgnoreCase);
        if (!m.Success) return null;
        return int.Parse(m.Groups[1].Value);
    }
}
