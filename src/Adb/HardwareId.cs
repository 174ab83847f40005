using System.Text.RegularExpressions;

namespace HotelTvProvisioner.Adb;

/// <summary>
/// The ID the portal knows a TV by.
/// </summary>
public static class HardwareId
{
    /// <summary>
    /// Asks the kiosk app for the ID it uses (app-scoped). When the kiosk gives nothing (not
    /// installed yet, not answering) falls back to the shell-scoped
    /// <c>&lt;ro.product.model&gt;-&lt;android_id&gt;</c>; "" when neither reads.
    /// </summary>
    public static async Task<(string Hwid, bool IsAppScoped)> ReadDetailedAsync(AdbClient adb, CancellationToken ct = default)
    {
        var kiosk = await adb.ShellAsync(
            "am broadcast -a co.za.ixrofen.GET_HWID -p co.za.ixrofen.hoteldominate", ct, TimeSpan.FromSeconds(15));
        var data = Regex.Match(kiosk.Stdout, "data=\"([^\"]*)\"").Groups[1].Value.Trim();
        if (data.Length > 0) return (data, true);

        var model = (await adb.ShellAsync("getprop ro.product.model", ct)).Stdout.Trim();
        var androidId = (await adb.ShellAsync("settings get secure android_id", ct)).Stdout.Trim();
        if (androidId.Length == 0 || androidId == "null") return ("", false);
        return ($"{model}-{androidId}", false);
    }

    public static async Task<string> ReadAsync(AdbClient adb, CancellationToken ct = default) =>
        (await ReadDetailedAsync(adb, ct)).Hwid;
}
