using System.IO;

namespace HotelTvProvisioner.Adb;

/// <summary>
/// The adb executable and its DLLs, embedded at build time from src/platform-tools/.
/// </summary>
public static class AdbBundle
{
    private const string Prefix = "platform-tools/";

    /// <summary>
    /// Writes every bundled file to a temp folder for this session and returns the adb
    /// executable's path. Throws when the build carries no adb.
    /// </summary>
    public static string Extract()
    {
        var asm = typeof(AdbBundle).Assembly;
        var adbName = OperatingSystem.IsWindows() ? "adb.exe" : "adb";
        var names = asm.GetManifestResourceNames().Where(n => n.StartsWith(Prefix, StringComparison.Ordinal)).ToList();
        if (!names.Contains(Prefix + adbName))
            throw new InvalidOperationException(
                $"This build has no bundled {adbName}. Put adb.exe, AdbWinApi.dll and AdbWinUsbApi.dll from Android " +
                "platform-tools in src/platform-tools/ and build again.");

        var dir = Path.Combine(Path.GetTempPath(), "HotelTvProvisioner", $"adb-{Environment.ProcessId}");
        Directory.CreateDirectory(dir);
        foreach (var name in names)
        {
            var path = Path.Combine(dir, name[Prefix.Length..]);
            using (var src = asm.GetManifestResourceStream(name)!)
            using (var dst = File.Create(path))
                src.CopyTo(dst);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        return Path.Combine(dir, adbName);
    }
}
