/*
 * Runs the adb-facing code against TVs set up at separate loopback addresses, one or more per
 * test, so each test's device state stays apart. Most tests connect first, then check the exit
 * codes, IDs and advice strings that the client code derives from adb's output.
 */
using HotelTvProvisioner.Adb;
using HotelTvProvisioner.Provisioning;

namespace HotelTvProvisioner.Tests;

/// <summary>The adb-driven pieces the wizard's steps rest on, against the stand-in TV.</summary>
[Collection("stand-ins")]
public sealed class AdbJobTests(StandIns fx)
{
    [Fact]
    public async Task AdbClient_connects_and_tells_each_failure_apart()
    {
        fx.NewTv("127.0.0.11:5555");
        var ok = await new AdbClient(fx.AdbPath).ConnectWithDetailAsync("127.0.0.11:5555");
        Assert.Equal((true, "connected"), (ok.Success, ok.Status));

        var locked = fx.NewTv("127.0.0.12:5555");
        File.WriteAllText(Path.Combine(locked, "unauthorized"), "");
        // A single attempt means no one-second retry delay. The failure text contains
        // "unauthorized", so the status is unauthorized and the advice points to the TV's USB
        // debugging prompt.
        var refused = await new AdbClient(fx.AdbPath).ConnectWithDetailAsync("127.0.0.12:5555", 1);
        Assert.Equal((false, "unauthorized"), (refused.Success, refused.Status));
        Assert.Contains("Allow USB debugging?", refused.InstallerAdvice);

        // Nothing was set up at .13, so the connect fails. The shell call under -s then gets adb's
        // transport error text, which RunAsync turns into exit code -1.
        var missing = new AdbClient(fx.AdbPath) { Target = "127.0.0.13:5555" };
        Assert.False(await missing.ConnectAsync("127.0.0.13:5555", 1));
        Assert.Equal(-1, (await missing.ShellAsync("getprop ro.product.model")).ExitCode);
    }

    [Fact]
    public async Task AdbClient_shell_reports_the_tv_commands_exit_status_and_kills_it_past_the_timeout()
    {
        fx.NewTv("127.0.0.14:5555");
        var adb = await fx.ConnectAsync("127.0.0.14:5555");
        // A failing TV command's nonzero status comes back unchanged, because only transport-error
        // text is mapped to -1.
        Assert.Equal(255, (await adb.ShellAsync("pm enable no.such.package")).ExitCode);

        var clock = System.Diagnostics.Stopwatch.StartNew();
        // With a 1 s limit the linked token fires and the adb process is killed. The caller's
        // token is not cancelled, so a fresh OperationCanceledException is thrown. The 10 s bound
        // shows the 20 s sleep was cut short.
        await Assert.ThrowsAsync<OperationCanceledException>(() => adb.ShellAsync("sleep 20", default, TimeSpan.FromSeconds(1)));
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task NetworkScan_probes_a_tv_on_port_5555_or_reports_why_it_could_not()
    {
        fx.NewTv("127.0.0.21:5555");
        var adb = new AdbClient(fx.AdbPath);
        // No port is given, so ProbeAsync appends :5555, and on success it also sets adb.Target.
        var tv = await NetworkScan.ProbeAsync(adb, "127.0.0.21", null);
        Assert.Equal(new DiscoveredDevice("127.0.0.21:5555", "Skyworth", "75CUST1840_1", "11"), tv);
        Assert.Equal("127.0.0.21:5555", adb.Target);

        var reports = new Reports();
        // A given port is kept as is. The connect's text reads as refused, so the two progress
        // lines are the connecting notice and the refused advice.
        Assert.Null(await NetworkScan.ProbeAsync(new AdbClient(fx.AdbPath), "127.0.0.22:5037", reports));
        Assert.Equal(new[] { "Connecting to 127.0.0.22:5037…",
            "The TV refused the connection: turn Network ADB on in the TV's Developer options, then try again." }, reports);
    }

    [Fact]
    public async Task HardwareId_falls_back_to_the_shell_id_until_the_kiosk_answers_with_its_own()
    {
        var tvDir = fx.NewTv("127.0.0.31:5555");
        var adb = await fx.ConnectAsync("127.0.0.31:5555");
        var androidId = (await adb.ShellAsync("settings get secure android_id")).Stdout.Trim();
        // With no kiosk app installed, the broadcast returns no data= value, so the shell-scoped
        // model-androidId form is used.
        Assert.Equal(($"75CUST1840_1-{androidId}", false), await HardwareId.ReadDetailedAsync(adb));

        var apk = Path.Combine(fx.Root, "hotel-tv-42.apk");
        File.WriteAllText(apk, "kiosk");
        Assert.Contains("Success", (await adb.RunTargetedAsync($"install -r \"{apk}\"")).Stdout);
        var kioskId = File.ReadAllText(Path.Combine(tvDir, "kiosk_hwid")).Trim();
        // Once the app is installed, the broadcast carries a data= value, which takes precedence
        // over the shell ID and is flagged app-scoped.
        Assert.Equal((kioskId, true), await HardwareId.ReadDetailedAsync(adb));
    }

    [Fact]
    public async Task CastFix_restores_a_disabled_receiver_and_reads_a_missing_one_as_missing()
    {
        var tvDir = fx.NewTv("127.0.0.41:5555");
        var adb = await fx.ConnectAsync("127.0.0.41:5555");
        await adb.ShellAsync("pm disable-user --user 0 " + CastFix.Pkg);
        var log = new List<string>();
        var repaired = await CastFix.RepairAsync(adb, "127.0.0.41:5555", log.Add, default);
        Assert.Equal(new CastFix.CastResult(CastFix.CastState.Enabled, true, "Cast receiver restored (pm enable)."), repaired);
        Assert.Contains(log, l => l.StartsWith("pm enable → exit=0"));

        File.Delete(Path.Combine(tvDir, "pkgs", CastFix.Pkg));
        Assert.Equal(CastFix.CastState.Missing, await CastFix.ReadAsync(adb, default));
    }

    [Fact]
    public async Task AdbBundle_extracts_a_runnable_adb_from_what_the_build_embedded()
    {
        fx.NewTv("127.0.0.51:5555");
        // Uses the adb embedded in the build, extracted to a per-process temp folder, instead of
        // AdbPath.
        var adb = new AdbClient(AdbBundle.Extract());
        Assert.True(await adb.ConnectAsync("127.0.0.51:5555"));
    }
}
