using System.Diagnostics;
using System.Text.RegularExpressions;

namespace HotelTvProvisioner.Adb;

/// <summary>
/// What one adb call printed. ExitCode is -1 only when adb itself reported that the transport
/// failed (device offline, not found, unauthorized, no devices); otherwise it is adb's own exit
/// status, which for a shell call is the TV command's.
/// </summary>
public sealed record AdbResult(int ExitCode, string Stdout, string Stderr)
{
    public bool Success => ExitCode == 0;
    public string Combined => Stdout + Stderr;
}

/// <summary>
/// Outcome of a connect: a short Status word (connected, unauthorized, offline, refused,
/// unreachable), adb's own text, and one sentence telling the operator what to do about it.
/// </summary>
public sealed record AdbConnectResult(bool Success, string Status, string Detail, string InstallerAdvice);

/// <summary>
/// Drives the bundled adb executable as a child process, one call per process.
/// </summary>
public sealed class AdbClient
{
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);
    private static readonly Regex TransportError = new(
        @"error: (device (offline|unauthorized|'[^']*' not found|not found)|no devices/emulators found)",
        RegexOptions.IgnoreCase);

    private readonly string _adbPath;

    public AdbClient(string adbPath) => _adbPath = adbPath;

    /// <summary>When set, calls run as <c>adb -s Target ...</c>.</summary>
    public string? Target { get; set; }

    public Task<AdbResult> StartServerAsync() => RunAsync(Args("start-server"), default, null);

    public Task<AdbResult> KillServerAsync() => RunAsync(Args("kill-server"), default, null);

    /// <summary>
    /// <c>adb shell &lt;command&gt;</c>, the command as one argument. Past the timeout the adb
    /// process is killed and an OperationCanceledException not tied to <paramref name="ct"/> is thrown.
    /// </summary>
    public Task<AdbResult> ShellAsync(string command, CancellationToken ct = default, TimeSpan? timeout = null) =>
        RunAsync(Target is null ? Args("shell", command) : Args("-s", Target, "shell", command), ct, timeout);

    /// <summary><c>adb &lt;args&gt;</c> for a command line such as <c>install -r "path"</c> or <c>reboot</c>.</summary>
    public Task<AdbResult> RunTargetedAsync(string args, CancellationToken ct = default, TimeSpan? timeout = null) =>
        RunAsync(new ProcessStartInfo { Arguments = (Target is null ? "" : $"-s {Target} ") + args }, ct, timeout);

    public async Task<bool> ConnectAsync(string ipPort, int attempts = 3, CancellationToken ct = default) =>
        (await ConnectWithDetailAsync(ipPort, attempts, ct)).Success;

    /// <summary>
    /// <c>adb connect</c>, then the device's state, which must read <c>device</c>; tried once a
    /// second until <paramref name="attempts"/> tries have failed.
    /// </summary>
    public async Task<AdbConnectResult> ConnectWithDetailAsync(string ipPort, int attempts = 3, CancellationToken ct = default)
    {
        var detail = "";
        for (var attempt = 1; attempt <= Math.Max(1, attempts); attempt++)
        {
            if (attempt > 1) await Task.Delay(TimeSpan.FromSeconds(1), ct);
            try
            {
                var connect = await RunAsync(Args("connect", ipPort), ct, TimeSpan.FromSeconds(15));
                var state = await RunAsync(Args("-s", ipPort, "get-state"), ct, TimeSpan.FromSeconds(10));
                if (state.Stdout.Trim() == "device")
                    return new AdbConnectResult(true, "connected", connect.Combined.Trim(), "");
                detail = (connect.Combined.Trim() + "\n" + state.Combined.Trim()).Trim();
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                detail = $"adb connect {ipPort} timed out";
            }
        }

        var lower = detail.ToLowerInvariant();
        var (status, advice) =
            lower.Contains("unauthorized") || lower.Contains("authenticate")
                ? ("unauthorized", "On the TV, accept the \"Allow USB debugging?\" prompt with the remote, with \"Always allow from this computer\" ticked, then try again.")
            : lower.Contains("offline")
                ? ("offline", "The TV answered but adb reports it offline: turn Network ADB off and on again in Developer options, then try again.")
            : lower.Contains("refused")
                ? ("refused", "The TV refused the connection: turn Network ADB on in the TV's Developer options, then try again.")
            : ("unreachable", "Couldn't reach the TV: check it is switched on and on this network, and that the IP address is right.");
        AppLog.Write("ADB", $"connect {ipPort} failed ({status}): {detail.Replace('\n', '|')}");
        return new AdbConnectResult(false, status, detail, advice);
    }

    private static ProcessStartInfo Args(params string[] args)
    {
        var psi = new ProcessStartInfo();
        foreach (var a in args) psi.ArgumentList.Add(a);
        return psi;
    }

    private async Task<AdbResult> RunAsync(ProcessStartInfo psi, CancellationToken ct, TimeSpan? timeout)
    {
        psi.FileName = _adbPath;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        var limit = timeout ?? DefaultTimeout;

        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("Could not start adb at " + _adbPath);
        var stdout = proc.StandardOutput.ReadToEndAsync();
        var stderr = proc.StandardError.ReadToEndAsync();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(limit);
        try
        {
            await proc.WaitForExitAsync(cts.Token);
            await Task.WhenAll(stdout, stderr).WaitAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            try { proc.Kill(entireProcessTree: true); } catch { /* already gone */ }
            ct.ThrowIfCancellationRequested();
            var what = psi.ArgumentList.Count > 0 ? string.Join(' ', psi.ArgumentList) : psi.Arguments;
            AppLog.Write("ADB", $"timed out after {limit.TotalSeconds:0}s, killed: adb {what}");
            throw new OperationCanceledException($"adb did not answer within {limit.TotalSeconds:0} s.");
        }

        var exit = proc.ExitCode;
        if (exit != 0 && TransportError.IsMatch(stderr.Result + stdout.Result)) exit = -1;
        return new AdbResult(exit, stdout.Result, stderr.Result);
    }
}
