using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HotelTvProvisioner;

/// <summary>
/// Machine-wide settings (not per-TV). Survives restarts of the installer.
/// Stored at %LOCALAPPDATA%\HotelTvProvisioner\settings.json.
/// </summary>
public sealed class AppSettings
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "HotelTvProvisioner", "settings.json");

    [JsonPropertyName("customerId")] public string CustomerId { get; set; } = "";
    [JsonPropertyName("customerName")] public string CustomerName { get; set; } = "";
    [JsonPropertyName("wifiSsid")] public string WifiSsid { get; set; } = "";
    [JsonPropertyName("wifiPassword"), JsonConverter(typeof(ProtectedStringConverter))] public string WifiPassword { get; set; } = "";
    [JsonPropertyName("googleEmail")] public string GoogleEmail { get; set; } = "";
    [JsonPropertyName("googlePassword"), JsonConverter(typeof(ProtectedStringConverter))] public string GooglePassword { get; set; } = "";
    /// <summary>True = "No WiFi here" checkbox was on last time. New TVs on the
    /// same ship start with WiFi skipped so the tech doesn't re-tick it every TV.</summary>
    [JsonPropertyName("skipWifiByDefault")] public bool SkipWifiByDefault { get; set; } = false;

    /// <summary>
    /// A server URL as the installer should call it. With HOTELTV_SERVER_URL set (e.g.
    /// http://127.0.0.1:5080) its scheme, host and port replace the URL's, path and query kept;
    /// unset or empty, the URL is returned as written. Read at each call.
    /// </summary>
    public static string ServerUrl(string url)
    {
        var server = Environment.GetEnvironmentVariable("HOTELTV_SERVER_URL");
        if (string.IsNullOrWhiteSpace(server)) return url;
        var path = url.IndexOf('/', url.IndexOf("://", StringComparison.Ordinal) + 3);
        return server.TrimEnd('/') + (path < 0 ? "" : url[path..]);
    }

    /// <summary>
    /// Never throws: a missing file, bad JSON or a literal null all give a fresh default instance.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath)) return new AppSettings();
            var json = File.ReadAllText(SettingsPath);
            return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            AppLog.Write("SETTINGS", $"Load failed (using defaults): {ex.Message}");
            return new AppSettings();
        }
    }

    /// <summary>
    /// Failures are logged and swallowed, so a settings write never interrupts a provision.
    /// </summary>
    public void Save()
    {
        try
        {
            // The folder may not exist yet on the first save, and WriteAllText does not create it.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            // Overwrites the whole file as indented JSON; the WiFi and Google passwords are written
            // encrypted by ProtectedStringConverter.
            File.WriteAllText(SettingsPath, json);
            AppLog.Write("SETTINGS", $"Saved customer={CustomerId} ({CustomerName})");
        }
        catch (Exception ex)
        {
            AppLog.Write("SETTINGS", $"Save failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Keeps a password in settings.json encrypted for this Windows user (DPAPI, base64). A plain
    /// value left by an older settings file is read as is and encrypted on the next save.
    /// </summary>
    private sealed class ProtectedStringConverter : JsonConverter<string>
    {
        public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var stored = reader.GetString() ?? "";
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser)); }
            catch (Exception ex) when (ex is FormatException or CryptographicException) { return stored; }
        }

        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options) =>
            writer.WriteStringValue(Convert.ToBase64String(
                ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser)));
    }
}
