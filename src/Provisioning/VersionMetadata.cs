/*
 * Records for reading a package's JSON metadata (name, version, version code, download URL,
 * SHA-256 hash, size) through System.Text.Json attribute names, and for pairing it with a local
 * file.
 */
using System.Text.Json.Serialization;

namespace HotelTvProvisioner.Provisioning;

/// <summary>Mirrors hotel-tv-android's built version-metadata.json.</summary>
public sealed record VersionMetadata(
    [property: JsonPropertyName("packageName")] string PackageName,
    [property: JsonPropertyName("version")]     string Version,
    [property: JsonPropertyName("versionCode")] int    VersionCode,
    [property: JsonPropertyName("url")]         string Url,
    [property: JsonPropertyName("sha256")]      string Sha256,
    [property: JsonPropertyName("size")]        long   Size);

/// <summary>
/// Couples the local path of a downloaded APK with the metadata record that describes it.
/// </summary>
public sealed record DownloadedApk(string LocalPath, VersionMetadata Metadata);
