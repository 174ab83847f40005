// Stand-in for the servers the installer talks to, which can't be reached from a build machine:
// the customer service, the OTA server (/version and the APKs), the portal (TV registration,
// installer verify and fix, the app list, telemetry) and the installer update server, all in
// one app since their paths don't collide. It answers from its data folder (customers.json,
// apks/hotel-tv-<versionCode>.apk placeholders, installer-version.json) and from what it was
// sent; registrations, check-ins and telemetry live in memory.
//   dotnet run --project stubs/Portal -- --urls http://127.0.0.1:5080 [--DataDir <folder>]
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace HotelTvProvisioner.Stubs.Portal;

public static class PortalServer
{
    public static void Main(string[] args) => Create(args).Run();

    private sealed record CustomerRecord(string Id, string Name, string[]? Apps);
    private sealed record Registration(string CustomerId, string RoomNumber, string Location, string? TvRole);
    private sealed record Checkin(string TvIp, DateTime At);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Builds the app; the data folder is <paramref name="dataDir"/>, else the DataDir setting, else data/ beside it.</summary>
    public static WebApplication Create(string[] args, string? dataDir = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();
        var data = dataDir ?? app.Configuration["DataDir"] ?? Path.Combine(AppContext.BaseDirectory, "data");
        var apks = Path.Combine(data, "apks");
        var registrations = new ConcurrentDictionary<string, Registration>(StringComparer.OrdinalIgnoreCase);
        var checkins = new ConcurrentDictionary<string, Checkin>(StringComparer.OrdinalIgnoreCase);
        var telemetry = new List<JsonNode?>();

        CustomerRecord? FindCustomer(string? id) =>
            JsonSerializer.Deserialize<CustomerRecord[]>(File.ReadAllText(Path.Combine(data, "customers.json")), Json)!
                .FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));

        app.MapGet("/api/customers/{id}/public", (string id) =>
            FindCustomer(id) is { } c ? Results.Ok(new { id = c.Id, name = c.Name }) : Results.NotFound());

        app.MapGet("/version", (HttpRequest req) =>
        {
            var newest = Directory.GetFiles(apks, "hotel-tv-*.apk")
                .Select(p => (Path: p, Code: Regex.Match(Path.GetFileName(p), @"^hotel-tv-(\d+)\.apk$")))
                .Where(e => e.Code.Success)
                .OrderByDescending(e => int.Parse(e.Code.Groups[1].Value))
                .FirstOrDefault();
            if (newest.Path is null) return Results.NotFound();
            var bytes = File.ReadAllBytes(newest.Path);
            var code = int.Parse(newest.Code.Groups[1].Value);
            return Results.Ok(new
            {
                packageName = "co.za.ixrofen.hoteldominate",
                version = code.ToString(),
                versionCode = code,
                url = $"{req.Scheme}://{req.Host}/apks/{Path.GetFileName(newest.Path)}",
                sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                size = bytes.LongLength,
            });
        });

        app.MapGet("/apks/{file}", (string file) =>
        {
            var path = Path.Combine(apks, Path.GetFileName(file));
            return File.Exists(path) ? Results.Bytes(File.ReadAllBytes(path), "application/vnd.android.package-archive") : Results.NotFound();
        });

        app.MapGet("/installer-version", () =>
            Results.Text(File.ReadAllText(Path.Combine(data, "installer-version.json")), "application/json"));

        app.MapPost("/api/tv/install-register", (JsonObject body) =>
        {
            string? Str(string key) => (string?)body[key];
            var hwid = Str("hardwareId");
            var room = Str("roomNumber");
            if (string.IsNullOrWhiteSpace(hwid) || string.IsNullOrWhiteSpace(room))
                return Results.BadRequest(new { error = "hardwareId and roomNumber are required" });
            if (FindCustomer(Str("customerId")) is not { } customer)
                return Results.NotFound(new { error = $"unknown customer {Str("customerId")}" });
            var wanted = new Registration(customer.Id, room, Str("location") ?? "", Str("tvRole"));
            var held = registrations.GetOrAdd(hwid, wanted);
            if (!string.Equals(held.CustomerId, customer.Id, StringComparison.OrdinalIgnoreCase) || held.RoomNumber != room)
                return Results.Conflict(new { error = $"{hwid} is registered to {held.CustomerId} room {held.RoomNumber}" });
            registrations[hwid] = wanted;
            return Results.Ok(new { customerName = customer.Name });
        });

        app.MapGet("/api/tv/registration/{hwid}", (string hwid) =>
            registrations.TryGetValue(hwid, out var r)
                ? Results.Ok(new { status = "registered", customerId = r.CustomerId, roomNumber = r.RoomNumber, location = r.Location })
                : Results.Ok(new { status = "unregistered", customerId = (string?)null, roomNumber = (string?)null, location = (string?)null }));

        app.MapPost("/api/tv/checkin", (JsonObject body) =>
        {
            var hwid = (string?)body["hardwareId"];
            if (string.IsNullOrWhiteSpace(hwid)) return Results.BadRequest(new { error = "hardwareId is required" });
            checkins[hwid] = new Checkin((string?)body["tvIp"] ?? "", DateTime.UtcNow);
            return Results.Ok(new { registered = registrations.ContainsKey(hwid) });
        });

        app.MapGet("/api/tv/installer-verify/{hwid}", (string hwid, string? tvIp) =>
        {
            registrations.TryGetValue(hwid, out var r);
            var seen = checkins.TryGetValue(hwid, out var c);
            return Results.Ok(new
            {
                connected = seen,
                registered = r is not null,
                customerId = r?.CustomerId,
                roomNumber = r?.RoomNumber,
                connectedAlternates = string.IsNullOrEmpty(tvIp)
                    ? Array.Empty<string>()
                    : checkins.Where(e => e.Value.TvIp == tvIp && !string.Equals(e.Key, hwid, StringComparison.OrdinalIgnoreCase))
                              .Select(e => e.Key).ToArray(),
                lastSeen = seen ? c!.At.ToString("o") : null,
            });
        });

        app.MapPost("/api/tv/installer-fix-hwid", (JsonObject body) =>
        {
            var wrong = (string?)body["wrongHwid"] ?? "";
            var correct = (string?)body["correctHwid"];
            if (string.IsNullOrWhiteSpace(correct)) return Results.BadRequest(new { error = "correctHwid is required" });
            if (!registrations.TryRemove(wrong, out var old))
                return Results.NotFound(new { error = $"{wrong} is not registered" });
            registrations[correct] = new Registration(
                (string?)body["customerId"] ?? old.CustomerId, (string?)body["roomNumber"] ?? old.RoomNumber,
                (string?)body["location"] ?? old.Location, old.TvRole);
            return Results.Ok(new { moved = true });
        });

        app.MapGet("/api/installer/apps", (string? customerId) =>
            FindCustomer(customerId) is { } c ? Results.Ok(new { apps = c.Apps ?? Array.Empty<string>() }) : Results.NotFound());

        app.MapPost("/api/installer/telemetry", (JsonNode body) =>
        {
            lock (telemetry) telemetry.Add(body);
            return Results.Ok();
        });
        app.MapGet("/api/installer/telemetry", () =>
        {
            lock (telemetry) return Results.Ok(telemetry.ToArray());
        });

        return app;
    }
}
