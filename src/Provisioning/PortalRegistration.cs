using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace HotelTvProvisioner.Provisioning;

/// <summary>
/// Registers a freshly-provisioned TV with the portal via the public
/// <c>/api/tv/install-register</c> endpoint.
///
/// <para>The installer types the customer, room and location into the fields and
/// clicks Register. The endpoint is idempotent; a conflict is reported but still
/// treated as success.</para>
/// </summary>
public static class PortalRegistration
{
    private static string Url => AppSettings.ServerUrl("https://portal.example/api/tv/install-register");
    private static string LookupUrlPrefix => AppSettings.ServerUrl("https://portal.example/api/tv/registration/");

    public static async Task<PortalRegistrationResult> RegisterAsync(
        string hardwareId,
        string customerId,
        string roomNumber,
        string? tvRole = null,
        CancellationToken ct = default,
        string location = "")
    {
        // Each call builds and disposes its own client; the 15s timeout here is what the timed-out
        // message below reports.
        using var http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15),
            DefaultRequestHeaders = { { "User-Agent", "HotelTvProvisioner/1.0" } },
        };

        // A blank role is sent as null, and location is trimmed with null turned into "", so the
        // portal never gets whitespace-only values.
        var body = new Body(hardwareId, customerId, roomNumber,
            string.IsNullOrWhiteSpace(tvRole) ? null : tvRole,
            location?.Trim() ?? "");
        // Shared by every log line for this call so the register request and its response can be
        // grouped together.
        const string LogTag = "REGISTER";
        AppLog.Write(LogTag, $"POST {Url} body={{hardwareId={hardwareId}, customerId={customerId}, roomNumber={roomNumber}, location={(string.IsNullOrWhiteSpace(location) ? "(none)" : location)}, tvRole={tvRole ?? "(default)"}}}");
        try
        {
            var resp = await http.PostAsJsonAsync(Url, body, ct);
            // The body is read before the status check so that the failure message and the log
            // both contain the portal's text.
            var payload = await resp.Content.ReadAsStringAsync(ct);
            AppLog.Write(LogTag, $"Response {(int)resp.StatusCode}: {payload}");

            string? customerName = null;
            try
            {
                // The name is optional; a success with no "customerName" field still returns
                // success, with the generic word "customer" in the message.
                var parsed = System.Text.Json.JsonSerializer.Deserialize<RegisterResponse>(payload);
                customerName = parsed?.CustomerName;
            }
            catch { /* non-JSON body — fine, we just won't show a name */ }

            if (resp.IsSuccessStatusCode)
                return new PortalRegistrationResult(true,
                    $"Linked TV to {customerName ?? "customer"} + room {roomNumber}.", customerName);

            // A 409 is returned as success so that an install on an already-registered TV is not
            // blocked.
            if (resp.StatusCode == HttpStatusCode.Conflict)
                // Let the install continue and just report the conflict.
                return new PortalRegistrationResult(true,
                    "TV was already pre-registered — left as-is.", customerName);

            // The payload is cut to 160 characters plus an ellipsis so that an HTML error page
            // does not flood the status line.
            return new PortalRegistrationResult(false,
                $"Portal returned HTTP {(int)resp.StatusCode}: {Trim(payload, 160)}", null);
        }
        catch (HttpRequestException e)
        {
            return new PortalRegistrationResult(false, "Couldn't reach the portal: " + e.Message, null);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return new PortalRegistrationResult(false, "Portal request timed out after 15s — check the laptop's internet.", null);
        }
    }

    /// <summary>
    /// Looks up an <i>existing</i> registration for a hardware ID via the portal's
    /// <c>/api/tv/registration/{hardwareId}</c> endpoint. Pre-fills the Customer /
    /// Room / Location fields when re-provisioning an already-registered TV.
    ///
    /// <para>Anything other than status <c>registered</c> with a non-empty
    /// customer/room returns <c>null</c>, as does any transport failure — the
    /// installer can always fall back to typing the values manually.</para>
    /// </summary>
    public static async Task<ExistingRegistration?> LookupExistingAsync(
        string hardwareId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(hardwareId)) return null;

        using var http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10),
            DefaultRequestHeaders = { { "User-Agent", "HotelTvProvisioner/1.0" } },
        };

        // The ID is escaped because it goes into the path and may contain characters such as ':'
        // or '/'.
        var url = LookupUrlPrefix + Uri.EscapeDataString(hardwareId);
        AppLog.Write("REGISTER", "GET " + url);
        try
        {
            // A 404 or other non-2xx status throws here and is handled by the catch below, which
            // returns null.
            var resp = await http.GetFromJsonAsync<RegistrationLookupResponse>(url, ct);
            if (resp is null || !string.Equals(resp.Status, "registered", StringComparison.OrdinalIgnoreCase))
            {
                AppLog.Write("REGISTER", $"Lookup {hardwareId}: status={resp?.Status ?? "<null>"}");
                return null;
            }
            // A registration without both customer and room cannot pre-fill the form, so it counts
            // as no registration.
            if (string.IsNullOrWhiteSpace(resp.CustomerId) || string.IsNullOrWhiteSpace(resp.RoomNumber))
            {
                AppLog.Write("REGISTER", $"Lookup {hardwareId}: registered but missing customer/room — treating as new");
                return null;
            }
            AppLog.Write("REGISTER", $"Lookup {hardwareId}: customer={resp.CustomerId} room={resp.RoomNumber} location={resp.Location}");
            // The null-forgiving operators are backed by the whitespace check above; a missing
            // location becomes "".
            return new ExistingRegistration(resp.CustomerId!, resp.RoomNumber!, resp.Location ?? "");
        }
        catch (Exception ex)
        {
            // Non-fatal; the installer can always just fill in fields by hand.
            AppLog.Write("REGISTER", $"Lookup {hardwareId} failed (treating as new): {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    // ---- Installer truth-check (registration verify) ----
    /// <summary>
    /// Is <c>hardwareId</c> currently connected AND registered, and what
    /// ⟨customer, room⟩ does it hold? Hits the portal's read-only
    /// <c>/api/tv/installer-verify</c> endpoint. Pass <paramref name="tvIpPort"/> to
    /// include the TV's address in the query; pass "" for a bare check.
    ///
    /// Returns <c>null</c> when the hwid is empty or the call fails. The alternates
    /// list is never null.
    /// </summary>
    public static async Task<VerifyResult?> VerifyAsync(string hardwareId, string tvIpPort = "", CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(hardwareId)) return null;
        // The 5s timeout is short because this is a poll; a slow answer is dropped and returns
        // null.
        using var http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(5),
            DefaultRequestHeaders = { { "User-Agent", "HotelTvProvisioner/1.0" } },
        };
        var url = AppSettings.ServerUrl("https://portal.example/api/tv/installer-verify/") + Uri.EscapeDataString(hardwareId);
        // The query string is added only when an address is given; otherwise the bare check URL is
        // used.
        if (!string.IsNullOrWhiteSpace(tvIpPort)) url += "?tvIp=" + Uri.EscapeDataString(tvIpPort);
        try
        {
            var resp = await http.GetFromJsonAsync<VerifyResponseDto>(url, ct);
            if (resp is null) return null;
            return new VerifyResult(
                resp.Connected, resp.Registered,
                resp.CustomerId, resp.RoomNumber,
                resp.ConnectedAlternates ?? Array.Empty<string>(),
                resp.LastSeen);
        }
        catch (Exception ex)
        {
            // Every failure, including caller cancellation, is logged and returned as null, so
            // callers cannot distinguish a cancel from an outage.
            AppLog.Write("VERIFY", "poll failed (non-fatal): " + ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Moves a registration from a wrong HWID to the correct one. Posts to the portal's
    /// <c>/api/tv/installer-fix-hwid</c>. Returns true on a 2xx.
    /// </summary>
    public static async Task<bool> FixHwidAsync(string wrongHwid, string correctHwid, string customerId, string roomNumber, CancellationToken ct = default, string location = "")
    {
        using var http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10),
            DefaultRequestHeaders = { { "User-Agent", "HotelTvProvisioner/1.0" } },
        };
        // The anonymous type's member names become the JSON keys, so renaming these locals changes
        // the request body.
        var body = new { wrongHwid, correctHwid, customerId, roomNumber, location = location?.Trim() ?? "" };
        AppLog.Write("VERIFY", $"fix-hwid {wrongHwid} -> {correctHwid} (customer {customerId} room {roomNumber})");
        try
        {
            var resp = await http.PostAsJsonAsync(AppSettings.ServerUrl("https://portal.example/api/tv/installer-fix-hwid"), body, ct);
            var payload = await resp.Content.ReadAsStringAsync(ct);
            AppLog.Write("VERIFY", $"fix-hwid HTTP {(int)resp.StatusCode}: {Trim(payload)}");
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex) { AppLog.Write("VERIFY", "fix-hwid failed: " + ex.GetType().Name + ": " + ex.Message); return false; }
    }

    /// <summary>
    /// For example, a 200-character body becomes its first 160 characters followed by "…".
    /// </summary>
    private static string Trim(string s, int max = 160) => s.Length <= max ? s : s[..max] + "…";

    /// <summary>
    /// The JSON names are fixed by attributes so that the C# property names can be renamed without
    /// changing the wire format.
    /// </summary>
    private sealed record Body(
        [property: JsonPropertyName("hardwareId")]   string HardwareId,
        [property: JsonPropertyName("customerId")]   string CustomerId,
        [property: JsonPropertyName("roomNumber")]   string RoomNumber,
        [property: JsonPropertyName("tvRole")]       string? TvRole,
        [property: JsonPropertyName("location")]     string Location);

    private sealed record RegisterResponse(
        [property: JsonPropertyName("customerName")] string? CustomerName);

    private sealed record RegistrationLookupResponse(
        [property: JsonPropertyName("status")]       string? Status,
        [property: JsonPropertyName("customerId")]   string? CustomerId,
        [property: JsonPropertyName("roomNumber")]   string? RoomNumber,
        [property: JsonPropertyName("location")]     string? Location);

    /// <summary>
    /// Result of the installer-verify truth-check. <c>Connected</c>/<c>Registered</c>
    /// are the at-a-glance verdict. <c>CustomerId</c>/<c>RoomNumber</c> are the
    /// ⟨customer, room⟩ the portal has on file (null when not registered).
    /// <c>ConnectedAlternates</c> lists alternates that are currently connected.
    /// <c>LastSeen</c> is a timestamp string or null.
    /// </summary>
    public sealed record VerifyResult(
        bool Connected,
        bool Registered,
        string? CustomerId,
        string? RoomNumber,
        IReadOnlyList<string> ConnectedAlternates,
        string? LastSeen);

    /// <summary>
    /// A missing "connected" or "registered" field deserializes as false.
    /// </summary>
    private sealed record VerifyResponseDto(
        [property: JsonPropertyName("connected")]            bool Connected,
        [property: JsonPropertyName("registered")]           bool Registered,
        [property: JsonPropertyName("customerId")]           string? CustomerId,
        [property: JsonPropertyName("roomNumber")]           string? RoomNumber,
        [property: JsonPropertyName("connectedAlternates")]  string[]? ConnectedAlternates,
        [property: JsonPropertyName("lastSeen")]             string? LastSeen);
}

public sealed record PortalRegistrationResult(bool Ok, string Message, string? CustomerName);

/// <summary>A registration the portal already holds for a hardware ID.</summary>
public sealed record ExistingRegistration(string CustomerId, string RoomNumber, string Location);
