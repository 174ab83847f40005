using System.Net.Http.Json;
using System.Text.Json;
using HotelTvProvisioner.Provisioning;

namespace HotelTvProvisioner.Tests;

/// <summary>The jobs that talk to the portal, customer, OTA and telemetry servers, against the stand-in.</summary>
[Collection("stand-ins")]
public sealed class PortalJobTests(StandIns fx)
{
    [Fact]
    public async Task CustomerApi_finds_a_customer_returns_null_for_none_and_throws_on_a_server_error()
    {
        var found = await CustomerApi.FindByIdAsync("customer-0001");
        Assert.Equal(new Customer("customer-0001", "Harbour View Hotel"), found);
        Assert.Null(await CustomerApi.FindByIdAsync("customer-9999"));
        Assert.Null(await CustomerApi.FindByIdAsync("  "));

        var customers = Path.Combine(fx.DataDir, "customers.json");
        File.Move(customers, customers + ".away");
        try { await Assert.ThrowsAsync<HttpRequestException>(() => CustomerApi.FindByIdAsync("customer-0001")); }
        finally { File.Move(customers + ".away", customers); }
    }

    [Fact]
    public async Task PortalRegistration_registers_reports_a_conflict_as_success_and_looks_up()
    {
        // A fresh ID keeps this registration apart from others held in the server's memory.
        var hwid = "HD-" + Guid.NewGuid().ToString("N");
        var registered = await PortalRegistration.RegisterAsync(hwid, "customer-0001", "101", null, default, " Bedroom ");
        Assert.Equal(new PortalRegistrationResult(true, "Linked TV to Harbour View Hotel + room 101.", "Harbour View Hotel"), registered);

        var elsewhere = await PortalRegistration.RegisterAsync(hwid, "customer-0001", "202");
        Assert.Equal((true, "TV was already pre-registered — left as-is."), (elsewhere.Ok, elsewhere.Message));
        Assert.False((await PortalRegistration.RegisterAsync("HD-x", "customer-9999", "101")).Ok);

        // The location sent as " Bedroom " comes back trimmed.
        Assert.Equal(new ExistingRegistration("customer-0001", "101", "Bedroom"), await PortalRegistration.LookupExistingAsync(hwid));
        Assert.Null(await PortalRegistration.LookupExistingAsync("HD-never-seen"));
    }

    [Fact]
    public async Task PortalRegistration_verifies_and_fixes_a_hardware_id()
    {
        var shellId = "75CUST1840_1-" + Guid.NewGuid().ToString("N");
        var kioskId = "HD-" + Guid.NewGuid().ToString("N");
        Assert.True((await PortalRegistration.RegisterAsync(shellId, "customer-0001", "303")).Ok);
        // Posted straight to the server under the kiosk ID, this gives the same TV address a
        // second, connected ID.
        await fx.Http.PostAsJsonAsync(fx.PortalUrl + "/api/tv/checkin", new { hardwareId = kioskId, tvIp = "127.0.0.9:5555" });

        var before = await PortalRegistration.VerifyAsync(shellId, "127.0.0.9:5555");
        Assert.Equal((false, true, "303"), (before!.Connected, before.Registered, before.RoomNumber));
        Assert.Equal(new[] { kioskId }, before.ConnectedAlternates);

        Assert.True(await PortalRegistration.FixHwidAsync(shellId, kioskId, "customer-0001", "303", default, "Lounge"));
        var after = await PortalRegistration.VerifyAsync(kioskId);
        Assert.Equal((true, true, "customer-0001"), (after!.Connected, after.Registered, after.CustomerId));
        Assert.Null(await PortalRegistration.LookupExistingAsync(shellId));
        // The shell ID's registration has already been moved, so moving it again finds nothing and
        // fails.
        Assert.False(await PortalRegistration.FixHwidAsync(shellId, kioskId, "customer-0001", "303"));

        // A registration left without a room can't pre-fill the form, so it counts as none.
        Assert.True(await PortalRegistration.FixHwidAsync(kioskId, shellId, "customer-0001", ""));
        Assert.Null(await PortalRegistration.LookupExistingAsync(shellId));
    }

    [Fact]
    public async Task ApkDownloader_downloads_verifies_then_hits_its_cache_and_prunes_it()
    {
        Directory.CreateDirectory(fx.ApkCache);
        File.Delete(Path.Combine(fx.ApkCache, "hotel-tv-42.apk"));
        File.WriteAllText(Path.Combine(fx.ApkCache, "hotel-tv-40.apk"), "older");
        File.WriteAllText(Path.Combine(fx.ApkCache, "hotel-tv-41.apk"), "previous");

        // A download cancelled partway leaves nothing under the cache name.
        using var cancel = new CancellationTokenSource();
        // The first progress report cancels the token, so the download stops partway.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => ApkDownloader.FetchLatestAsync(null, new Fraction(_ => cancel.Cancel()), cancel.Token));
        Assert.False(File.Exists(Path.Combine(fx.ApkCache, "hotel-tv-42.apk")));

        var apk = await ApkDownloader.FetchLatestAsync();
        // The server's highest published code is 42, so that version is cached as hotel-tv-42.apk.
        Assert.Equal((42, Path.Combine(fx.ApkCache, "hotel-tv-42.apk")), (apk.Metadata.VersionCode, apk.LocalPath));
        Assert.Equal(File.ReadAllBytes(Path.Combine(fx.DataDir, "apks", "hotel-tv-42.apk")), File.ReadAllBytes(apk.LocalPath));
        // Of 40, 41 and 42, only 41 and 42 remain after the fetch, so the oldest was pruned.
        Assert.Equal(new[] { "hotel-tv-41.apk", "hotel-tv-42.apk" },
            Directory.GetFiles(fx.ApkCache).Select(Path.GetFileName).Order());

        var log = new Reports();
        await ApkDownloader.FetchLatestAsync(log);
        // A second fetch finds the cached file with a matching hash and downloads nothing.
        Assert.Contains("APK already cached and SHA256 matches — skipping download.", log);
    }

    /// <summary>
    /// Forwards each progress fraction to a callback; the cancellation test uses it to cancel on
    /// the first report.
    /// </summary>
    private sealed class Fraction(Action<double> onReport) : IProgress<double>
    {
        public void Report(double value) => onReport(value);
    }

    [Fact]
    public async Task ApkDownloader_rejects_a_download_whose_sha256_does_not_match()
    {
        var published = Path.Combine(fx.DataDir, "apks", "hotel-tv-99.apk");
        File.WriteAllText(published, "build 99");
        try
        {
            // The file changes on the server between the metadata and the download.
            var log = new Reports(line => { if (line.StartsWith("Downloading")) File.WriteAllText(published, "build 99, changed"); });
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => ApkDownloader.FetchLatestAsync(log));
            Assert.StartsWith("The APK download arrived corrupted (SHA256 didn't match).", ex.Message);
            Assert.False(File.Exists(Path.Combine(fx.ApkCache, "hotel-tv-99.apk")));
        }
        finally { File.Delete(published); }
    }

    [Fact]
    public async Task InstallerTelemetry_events_arrive_in_order()
    {
        var session = Guid.NewGuid().ToString();
        // Disposing waits for queued posts, so all four events have reached the server before it
        // is read.
        await using (var telemetry = new InstallerTelemetry("customer-0001", session))
        {
            telemetry.Start(new ProvisionerState { RoomNumber = "101" }, "1.4.2", "");
            telemetry.Step("Connect to TV", "OK", null);
            telemetry.Step("Install Atrium app", "FAILED", "APK install failed.");
            telemetry.SetHardwareId("HD-1");
            await telemetry.FinishAsync(false, "APK install failed.", new[] { "FAILED: Install Atrium app" });
        }

        var events = (await fx.Http.GetFromJsonAsync<JsonElement[]>(fx.PortalUrl + "/api/installer/telemetry"))!
            .Where(e => e.GetProperty("sessionId").GetString() == session).ToList();
        // Each send is chained behind the previous one, so the events keep call order even though
        // every post runs in the background.
        Assert.Equal(new[] { "start", "step", "step", "finish" }, events.Select(e => e.GetProperty("event").GetString()));
        Assert.Equal("Install Atrium app", events[2].GetProperty("name").GetString());
        // The hardware ID set before finishing is sent with the finish event.
        Assert.Equal(("HD-1", false), (events[3].GetProperty("hardwareId").GetString(), events[3].GetProperty("success").GetBoolean()));
    }
}
