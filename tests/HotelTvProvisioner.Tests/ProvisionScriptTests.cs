/*
 * Runs the full provisioning script against fixture TVs and checks the outcome through adb shell,
 * the TV's state folder and the portal. One test provisions a fresh TV, then reruns with the same
 * state to show that the second run skips the download and install. The other test gives the TV a
 * signed-in account and checks that the run fails at the factory-fresh check without altering any
 * state file.
 */
using HotelTvProvisioner.Adb;
using HotelTvProvisioner.Provisioning;

namespace HotelTvProvisioner.Tests;

/// <summary>The scripted provisioning run, on a stand-in TV with the stand-in portal.</summary>
[Collection("stand-ins")]
public sealed class ProvisionScriptTests(StandIns fx)
{
    /// <summary>State as the wizard's steps fill it, up to the Provision step.</summary>
    private async Task<ProvisionerState> WizardStateAsync(string ip) => new()
    {
        AdbPath = fx.AdbPath,
        CustomerId = "customer-0001",
        CustomerName = "Harbour View",
        WifiSsid = "Harbour Guest",
        WifiPassword = "pa$s \"word\"",
        RoomNumber = "101",
        Location = "Bedroom",
        Brand = TvBrand.Skyworth,
        CastServerUrl = "http://cast.example/harbour",
        SelectedDevice = await NetworkScan.ProbeAsync(new AdbClient(fx.AdbPath), ip, null),
    };

    /// <summary>
    /// Builds the assertion message from the failure reason and then one "State Name: Detail" line
    /// per recorded step, so a failing run shows where it stopped.
    /// </summary>
    private static string Report(ProvisionResult r) =>
        r.FailureReason + "\n" + string.Join("\n", r.Steps.Select(s => $"{s.State} {s.Name}: {s.Detail}"));

    [Fact]
    public async Task Provisions_a_factory_fresh_tv_and_a_second_run_skips_the_download_and_install()
    {
        var tvDir = fx.NewTv("127.0.0.61:5555");
        var state = await WizardStateAsync("127.0.0.61");
        var result = await new ProvisionScript(new AdbClient(state.AdbPath), state).RunAsync();
        Assert.True(result.Success, Report(result));
        // The run replaces the wizard's customer name, so "Harbour View" reads back as "Harbour
        // View Hotel".
        Assert.Equal("Harbour View Hotel", state.CustomerName);

        var tv = await fx.ConnectAsync("127.0.0.61:5555");
        async Task<string> Sh(string command) => (await tv.ShellAsync(command)).Stdout;
        Assert.Contains("versionCode=42 ", await Sh("dumpsys package co.za.ixrofen.hoteldominate"));
        Assert.Equal("true\n", await Sh("cmd device_policy is-device-owner-app co.za.ixrofen.hoteldominate"));
        Assert.Contains("packageName=co.za.ixrofen.hoteldominate", await Sh("cmd package resolve-activity -a android.intent.action.MAIN -c android.intent.category.HOME"));
        Assert.Contains("Harbour Guest", await Sh("cmd wifi list-networks"));
        // The cast extras file holds the url, room and customer id, in that order, each ending in
        // a newline.
        Assert.Equal("url=http://cast.example/harbour\nroom=101\ncustomer=customer-0001\n", File.ReadAllText(Path.Combine(tvDir, "cast_extras")));
        // The device name joins brand, "TV", room and location, so Skyworth, 101 and Bedroom give
        // "Skyworth TV 101 Bedroom".
        Assert.Equal("Skyworth TV 101 Bedroom\n", await Sh("settings get global device_name"));
        Assert.Contains("Override size: 1920x1080", await Sh("wm size"));
        // The portal check is queried with the hardware id read over adb, and the null-forgiving
        // operator assumes it returns a record.
        var online = await PortalRegistration.VerifyAsync(await HardwareId.ReadAsync(tv));
        Assert.Equal((true, true, "customer-0001", "101"), (online!.Connected, online.Registered, online.CustomerId, online.RoomNumber));

        // Reuses the same state and TV, so the version check finds code 42 already installed.
        var again = await new ProvisionScript(new AdbClient(state.AdbPath), state).RunAsync();
        Assert.True(again.Success, Report(again));
        Assert.Equal("TV already on v42 (code 42) — skipping download + install.", again.Steps.Single(s => s.Name == "Check latest app version").Detail);
        Assert.Equal("Already on the latest build — nothing to install.", again.Steps.Single(s => s.Name == "Install Atrium app").Detail);
    }

    [Fact]
    public async Task Stops_before_changing_anything_on_a_tv_with_an_account_signed_in()
    {
        var tvDir = fx.NewTv("127.0.0.62:5555");
        File.WriteAllText(Path.Combine(tvDir, "accounts"), "guest@example.com|com.google\n");
        var state = await WizardStateAsync("127.0.0.62");
        // Snapshots the contents of every file in the TV folder before the run, for comparison
        // afterwards.
        var before = Directory.GetFiles(tvDir).ToDictionary(f => f, File.ReadAllText);

        var result = await new ProvisionScript(new AdbClient(state.AdbPath), state).RunAsync();

        Assert.False(result.Success);
        // Steps[^1] is the last recorded step, so the run must have stopped at the factory-fresh
        // check.
        Assert.Equal(("Check the TV is factory-fresh", StepState.Failed), (result.Steps[^1].Name, result.Steps[^1].State));
        Assert.Contains("guest@example.com", result.FailureReason);
        // The foreground file is left out of both snapshots, so it may change. Every other file
        // must keep its name and contents, and no file may be added.
        var after = Directory.GetFiles(tvDir).Where(f => Path.GetFileName(f) != "foreground").ToDictionary(f => f, File.ReadAllText);
        Assert.Equal(before.Where(e => Path.GetFileName(e.Key) != "foreground"), after);
        Assert.False(File.Exists(Path.Combine(tvDir, "pkgs", "co.za.ixrofen.hoteldominate")));
    }
}
