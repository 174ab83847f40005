using System;
using System.IO;

namespace HotelTvProvisioner;

/// <summary>
/// Persistent diagnostic log for the installer. Writes every meaningful
/// event (XML transmit, ADB output, screen taps, errors) to
/// %LOCALAPPDATA%\HotelTvProvisioner\logs\session-*.log so when a provision
/// fails we can see EXACTLY what the tool sent and what the TV responded.
///
/// Designed to be cheap and bulletproof: a single static Write() that
/// swallows all I/O errors so a logging failure can never crash a TV
/// provision. No dependency injection, no third-party logger, no rolling
/// config — installed runtime needs zero non-System assemblies for this.
/// </summary>
public static class AppLog
{
    /// <summary>
    /// Set once in the static constructor, so every Write in a run appends to the same session
    /// file.
    /// </summary>
    private static readonly string _path;
    private static readonly object _gate = new();

    static AppLog()
    {
        var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "HotelTvProvisioner", "logs");
        try { Directory.CreateDirectory(dir); } catch { /* best-effort */ }
        // Second-resolution timestamp; two launches in the same second share one file and both
        // append to it.
        _path = System.IO.Path.Combine(dir, $"session-{DateTime.Now:yyyyMMdd-HHmmss}.log");
        Write($"=== HotelTvProvisioner session started ({Environment.OSVersion}) ===");
    }

    public static string Path => _path;

    public static void Write(string line)
    {
        try
        {
            // The lock serialises appends from background tasks and the UI thread, so lines never
            // interleave.
            lock (_gate) File.AppendAllText(_path, $"{DateTime.Now:HH:mm:ss.fff}  {line}\n");
        }
        catch { /* logging must never crash the app */ }
    }

    /// <summary>
    /// Tagged form, e.g. Write("ADB", "x") writes "[ADB] x" after the time.
    /// </summary>
    public static void Write(string tag, string line)
    {
        Write($"[{tag}] {line}");
    }
}
