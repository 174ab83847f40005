using System.Diagnostics;
using HotelTvProvisioner.Adb;
using HotelTvProvisioner.Stubs.Portal;
using Microsoft.AspNetCore.Builder;

namespace HotelTvProvisioner.Tests;

[CollectionDefinition("stand-ins")]
public sealed class StandInsCollection : ICollectionFixture<StandIns> { }

/// <summary>
/// Starts the stand-in portal on a free loopback port over its own copy of the data and points the
/// installer at it with HOTELTV_SERVER_URL; stand-in TVs and the APK cache live in a temp folder.
/// </summary>
public sealed class StandIns : IAsyncLifetime
{
    public static readonly string Repo = FindRepo(AppContext.BaseDirectory);
    public string Root { get; } = Directory.CreateTempSubdirectory("hoteltv-tests-").FullName;
    public string DataDir => Path.Combine(Root, "portal");
    public string ApkCache => Path.Combine(Root, "data-home", "HotelTvProvisioner", "apks");
    public string AdbPath { get; } = Path.Combine(Repo, "stubs", "tv", "adb");
    public string PortalUrl { get; private set; } = "";
    public HttpClient Http { get; } = new();
    private WebApplication? _portal;

    public async Task InitializeAsync()
    {
        var source = Path.Combine(Repo, "stubs", "Portal", "data");
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(DataDir, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        // LocalApplicationData, where ApkDownloader caches, follows XDG_DATA_HOME here (and reads as "" until it exists).
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data-home")).FullName);
        Environment.SetEnvironmentVariable("HOTELTV_TV_DIR", Path.Combine(Root, "tvs"));
        _portal = PortalServer.Create(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" }, DataDir);
        await _portal.StartAsync();
        PortalUrl = _portal.Urls.First();
        Environment.SetEnvironmentVariable("HOTELTV_SERVER_URL", PortalUrl);
    }

    public async Task DisposeAsync()
    {
        await _portal!.StopAsync();
        Directory.Delete(Root, recursive: true);
    }

    /// <summary>A factory-fresh stand-in TV; returns its state folder.</summary>
    public string NewTv(string ipPort)
    {
        using var p = Process.Start(new ProcessStartInfo(Path.Combine(Repo, "stubs", "tv", "new-tv"), ipPort) { RedirectStandardOutput = true })!;
        var dir = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return dir;
    }

    public async Task<AdbClient> ConnectAsync(string ipPort)
    {
        var adb = new AdbClient(AdbPath) { Target = ipPort };
        Assert.True(await adb.ConnectAsync(ipPort));
        return adb;
    }

    private static string FindRepo(string dir) =>
        Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRepo(Path.GetDirectoryName(dir)!);
}

/// <summary>Progress that records each report as it is made, on the caller's thread.</summary>
public sealed class Reports(Action<string>? onReport = null) : List<string>, IProgress<string>
{
    public void Report(string value)
    {
        Add(value);
        onReport?.Invoke(value);
    }
}
