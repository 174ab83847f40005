using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Threading;

namespace HotelTvProvisioner.Provisioning;

/// <summary>
/// Fetches the latest APK from the OTA server, verifies its SHA256
/// (mandatory — never flash an unverified build), and caches it under
/// %LOCALAPPDATA%\HotelTvProvisioner\apks.
/// </summary>
public static class ApkDownloader
{
    private static string VersionUrl => AppSettings.ServerUrl("https://hoteltv.quariren.co.za/version");
    private static readonly SemaphoreSlim _fetchGate = new(1, 1);
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Fetch the /version JSON without downloading the APK. Used by the
    /// main window so the operator sees the latest version + last-updated
    /// date instead of the placeholder "—" while sitting on the Scan tab.
    /// </summary>
    public static async Task<VersionMetadata> FetchMetadataAsync(CancellationToken ct = default)
    {
        // A separate short-lived client with a 20-second limit, so the metadata-only query fails
        // fast.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("HotelTvProvisioner/1.0");
        var m = await http.GetFromJsonAsync<VersionMetadata>(VersionUrl, ct);
        // A JSON null body deserializes to null, which is turned into an error here rather than
        // returned.
        return m ?? throw new InvalidOperationException("Empty /version metadata from the portal.");
    }

    /// <summary>
    /// Single source of truth for the OTA fetch. Callers pass two optional
    /// progress reporters: <paramref name="log"/> for human-readable status
    /// strings (e.g. "Querying .../version"), and
    /// <paramref name="progress"/> for the APK download fraction (0–1, only
    /// emitted while downloading). Either may be null. Concurrent calls are
    /// serialized via <see cref="_fetchGate"/> so multiple devices discovered
    /// in quick succession can't race on the cache file.
    /// </summary>
    public static async Task<DownloadedApk> FetchLatestAsync(
        IProgress<string>? log = null,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        // Only one fetch runs at a time; waiting honours ct, and the gate is released in finally
        // even when the inner fetch throws.
        await _fetchGate.WaitAsync(ct);
        try { return await FetchLatestInnerAsync(log, progress, ct); }
        finally { _fetchGate.Release(); }
    }

    /// <summary>
    /// Errors reach callers as InvalidOperationException with an operator-facing message, except
    /// cancellation through ct, which propagates as is.
    /// </summary>
    private static async Task<DownloadedApk> FetchLatestInnerAsync(
        IProgress<string>? log, IProgress<double>? progress, CancellationToken ct)
    {
        // 5-minute timeout: the version.json query gets its own GetAsync and is
        // safe with an extension; the APK download does NOT (see below).
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("HotelTvProvisioner/1.0");

        log?.Report($"Querying {VersionUrl}");
        AppLog.Write("OTA", $"GET {VersionUrl}");
        VersionMetadata meta;
        try
        {
            meta = await http.GetFromJsonAsync<VersionMetadata>(VersionUrl, ct)
                   ?? throw new InvalidOperationException("ota.alvazo.co.za returned no version metadata. The OTA server may be down — try again in a few minutes.");
        }
        catch (HttpRequestException hx)
        {
            AppLog.Write("OTA", $"version metadata fetch failed: {hx.GetType().Name}: {hx.Message}");
            throw new InvalidOperationException(BuildHttpErrorMessage(hx, "fetch version info"), hx);
        }
        catch (System.Text.Json.JsonException jx)
        {
            // Not JSON at all, e.g. a hotel WiFi login page answering in the OTA server's place.
            AppLog.Write("OTA", $"version metadata is not JSON: {jx.Message}");
            throw new InvalidOperationException(
                "ota.alvazo.co.za answered with something that isn't version info. " +
                "If you're on the hotel WiFi, you may need to accept a captive-portal login page first, then try again.", jx);
        }
        catch (TaskCanceledException tx) when (!ct.IsCancellationRequested)
        {
            // Outer HttpClient.Timeout = 5 min fired before headers came back.
            // Most common cause: hotel WiFi too slow to handshake TLS in reasonable time.
            AppLog.Write("OTA", "version metadata fetch timed out");
            throw new InvalidOperationException(
                "Timed out fetching version info from ota.alvazo.co.za. " +
                "The hotel WiFi may be too slow, or the OTA server is unreachable. " +
                "Move closer to the access point or switch to a faster network.", tx);
        }
        // Integer division rounds down to whole megabytes, e.g. 15,728,639 bytes shows as 14 MB.
        log?.Report($"Latest: v{meta.Version} ({meta.VersionCode}), {meta.Size / 1024 / 1024} MB.");
        AppLog.Write("OTA", $"Latest APK: v{meta.Version} code={meta.VersionCode} size={meta.Size}");

        var cacheDir = CacheDir();
        Directory.CreateDirectory(cacheDir);
        var localPath = Path.Combine(cacheDir, $"hotel-tv-{meta.VersionCode}.apk");
        var partPath = localPath + ".part";

        // The cache is reused only when its hash matches the server's; the expected value is
        // lowercased because ComputeSha256Async always returns lowercase hex and the comparison is
        // ordinal.
        if (File.Exists(localPath) &&
            string.Equals(await ComputeSha256Async(localPath, ct), meta.Sha256.ToLowerInvariant(), StringComparison.Ordinal))
        {
            log?.Report("APK already cached and SHA256 matches — skipping download.");
            AppLog.Write("OTA", $"Cache hit at {localPath}");
            // Sweep the cache so hand-copied or stale APKs for an older
            // versionCode disappear too — otherwise BestCachedApk's
            // "any cached APK is better than building" branch keeps
            // installing the stale one.
            PruneOldCacheEntries(cacheDir, meta.VersionCode);
            return new DownloadedApk(localPath, meta);
        }

        log?.Report("Downloading APK …");
        // No 5-min limit on this body read: hotel WiFi can need longer, and a
        // global cap kills a healthy-but-slow transfer. A stall watchdog
        // instead fails a transfer that actually hangs — see StallTimeout.
        AppLog.Write("OTA", $"GET {meta.Url}");

        try
        {
            using var resp = await http.GetAsync(meta.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!resp.IsSuccessStatusCode)
            {
                AppLog.Write("OTA", $"APK download HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}");
                throw new InvalidOperationException(
                    $"ota.alvazo.co.za returned HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}. " +
                    $"This is a server-side problem — wait a few minutes and try again, or contact Brightline support if it persists.");
            }
            // Falls back to the metadata size when the server sends no Content-Length; if both are
            // zero or less, no progress fraction is reported.
            var total = resp.Content.Headers.ContentLength ?? meta.Size;
            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            // The body goes to a ".part" file beside the cache entry (File.Create truncates one left
            // by an earlier failed try); only a verified download takes the cache name below.
            await using var dst = File.Create(partPath);

            var buf = new byte[81920];
            long copied = 0;

            while (true)
            {
                // Stall watchdog: cancel the (healthy, just slow) connection
                // only when no bytes arrive for a full window.
                using var stallCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each read gets a fresh linked source, so the 60-second window restarts per
                // chunk: a slow transfer that keeps delivering bytes never trips it, while the
                // caller's token still cancels through the link.
                stallCts.CancelAfter(StallTimeout);
                int read;
                try
                {
                    read = await src.ReadAsync(buf, stallCts.Token);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    AppLog.Write("OTA", $"APK download stalled at {copied}/{total} bytes");
                    throw new InvalidOperationException(
                        $"The APK download stalled after {copied / 1024 / 1024} MB of {total / 1024 / 1024} MB " +
                        $"(no data for {StallTimeout.TotalSeconds:0} seconds). " +
                        $"This laptop can reach ota.alvazo.co.za but can't pull data from it — usually a TV VLAN with no internet route, a proxy, or a saturated uplink. " +
                        $"Put the laptop on a network with working internet and try again.");
                }
                // A read of zero marks the end of the response body.
                if (read <= 0) break;
                await dst.WriteAsync(buf.AsMemory(0, read), ct);
                copied += read;
                if (total > 0) progress?.Report((double)copied / total);
            }
        }
        catch (HttpRequestException hx)
        {
            AppLog.Write("OTA", $"APK download failed: {hx.GetType().Name}: {hx.Message}");
            throw new InvalidOperationException(BuildHttpErrorMessage(hx, "download the APK"), hx);
        }
        catch (IOException iox) when (!ct.IsCancellationRequested)
        {
            AppLog.Write("OTA", $"APK write/read failed: {iox.Message}");
            throw new InvalidOperationException(
                "The APK download was interrupted (network dropped or disk error). Reconnect to WiFi and try again.", iox);
        }

        var actual = await ComputeSha256Async(partPath, ct);
        // OrdinalIgnoreCase here accepts the server hash in either case, matching the lowercased
        // comparison used for the cache check.
        if (!string.Equals(actual, meta.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // The mismatched download never takes the cache name and is removed; a failed delete is
            // ignored because the mismatch error is the one the operator needs.
            try { File.Delete(partPath); } catch { }
            AppLog.Write("OTA", $"SHA256 mismatch: expected {meta.Sha256} got {actual}");
            throw new InvalidOperationException("The APK download arrived corrupted (SHA256 didn't match). Almost always a flaky WiFi signal — move closer to the access point and try again.");
        }
        File.Move(partPath, localPath, overwrite: true);
        log?.Report("Download verified.");
        PruneOldCacheEntries(cacheDir, meta.VersionCode);
        return new DownloadedApk(localPath, meta);
    }

    private static string CacheDir() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "HotelTvProvisioner", "apks");

    /// <summary>
    /// The Hotel TV image is the factory-installed system app, so it updates
    /// by REPLACEMENT — the old APK must be gone for good. Whatever survives
    /// in the cache gets reinstalled by BestCachedApk's any-cache-beats-
    /// building branch, so a stale APK (hand-copied or from an older build
    /// that escaped the per-version pruning) would silently pin every
    /// provisioned TV to that old version. Keep only the current version
    /// code and the highest one below it; delete the rest.
    /// </summary>
    private static void PruneOldCacheEntries(string cacheDir, int keepVersionCode)
    {
        // Pruning never throws: any failure is logged and the fetched APK is still returned.
        try
        {
            // Files whose name doesn't end in a parseable number are dropped here, so they are
            // never deleted.
            var withCodes = Directory.GetFiles(cacheDir, "hotel-tv-*.apk")
                .Select(p => new { Path = p, Code = ParseVersionCode(p) })
                .Where(e => e.Code.HasValue)
                .Select(e => new { e.Path, Code = e.Code!.Value })
                .OrderByDescending(e => e.Code)
                .ToList();

            var keep = new HashSet<int> { keepVersionCode };
            // withCodes is sorted descending, so the first entry whose code differs from the kept
            // one is the highest other code. Example: files 40, 38, 35 with keep 38 keep 38 and
            // 40; with keep 40 they keep 40 and 38 and delete 35.
            var prev = withCodes.FirstOrDefault(e => e.Code != keepVersionCode);
            if (prev is not null) keep.Add(prev.Code);

            foreach (var e in withCodes)
            {
                if (keep.Contains(e.Code)) continue;
                try
                {
                    File.Delete(e.Path);
                    AppLog.Write("OTA", $"Cache prune: deleted {Path.GetFileName(e.Path)}");
                }
                catch (Exception ex)
                {
                    AppLog.Write("OTA", $"Cache prune: could not delete {e.Path}: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("OTA", $"Cache prune failed (non-fatal): {ex.Message}");
        }
    }

    private static int? ParseVersionCode(string apkPath)
    {
        // Cache filenames are "hotel-tv-<versionCode>.apk". Anything else in
        // the cache dir is left alone.
        var stem = Path.GetFileNameWithoutExtension(apkPath);
        // The last dash is used, so "hotel-tv-42" yields 42; a stem ending in a dash or with no
        // dash gives null.
        var dash = stem.LastIndexOf('-');
        if (dash < 0 || dash == stem.Length - 1) return null;
        return int.TryParse(stem[(dash + 1)..], out var code) ? code : null;
    }

    private static string BuildHttpErrorMessage(HttpRequestException ex, string action)
    {
        var msg = ex.Message.ToLowerInvariant();
        // Classification works by matching substrings of the exception message and is checked in
        // order, so a message containing both DNS and timeout wording gets the DNS text.
        if (msg.Contains("no such host") || msg.Contains("name or service") || msg.Contains("getaddrinfo") || msg.Contains("nodename"))
            return $"Couldn't {action}: DNS lookup for hoteltv.quariren.co.za failed. " +
                   $"Check the laptop's internet connection — open a browser and try loading any website. " +
                   $"If you're on the hotel WiFi, you may need to accept a captive-portal login page first.";
        if (msg.Contains("timed out") || msg.Contains("timeout"))
            return $"Couldn't {action}: the connection to hoteltv.quariren.co.za timed out. " +
                   $"The hotel WiFi may be too slow, or a corporate firewall is blocking the connection. " +
                   $"Try a different network (e.g. phone hotspot) if available.";
        if (msg.Contains("ssl") || msg.Contains("tls") || msg.Contains("certificate"))
            return $"Couldn't {action}: TLS/SSL error reaching hoteltv.quariren.co.za. " +
                   $"A corporate firewall is likely intercepting HTTPS traffic. Ask IT to whitelist *.quariren.co.za.";
        // The fallback includes the raw exception message so unknown failures are still shown.
        return $"Couldn't {action}: {ex.Message}. " +
               $"Check the laptop's internet connection — open a browser and try loading any website.";
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        await using var fs = File.OpenRead(path);
        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(fs, ct);
        // Lowercase hex is the single form the cache check compares against.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
