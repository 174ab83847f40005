/*
 * Looks up a customer by exact id with an anonymous HTTP GET and deserializes the JSON reply into
 * a Customer record. A blank id or a 404 gives null; any other non-success status throws. The URL
 * is built from a constant base, passed through AppSettings.ServerUrl, and logged.
 */
using System.Net.Http;
using System.Net.Http.Json;

namespace HotelTvProvisioner.Provisioning;

/// <summary>
/// A customer record as returned by the customer service's public lookup.
/// </summary>
public sealed record Customer(
    [property: System.Text.Json.Serialization.JsonPropertyName("id")] string Id,
    [property: System.Text.Json.Serialization.JsonPropertyName("name")] string Name);

/// <summary>
/// `GET /api/customers/{id}/public` — the anonymous customer lookup.
/// </summary>
public static class CustomerApi
{
    private const string BaseUrl = "https://hoteltv.provider.example";

    /// <summary>Exact-id lookup. Null on 404 — the id genuinely isn't a customer.</summary>
    public static async Task<Customer?> FindByIdAsync(string customerId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(customerId)) return null;

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.Add("User-Agent", "HotelTvProvisioner/1.0");

        // The id is escaped so it stays one path segment; for example "a/b" becomes "a%2Fb".
        var url = AppSettings.ServerUrl($"{BaseUrl}/api/customers/{Uri.EscapeDataString(customerId)}/public");
        AppLog.Write("CUSTOMER", "GET " + url);
        using var resp = await http.GetAsync(url, ct);
        // This is checked before EnsureSuccessStatusCode, which would otherwise throw on a 404.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            AppLog.Write("CUSTOMER", $"No match for {customerId} (404)");
            return null;
        }
        resp.EnsureSuccessStatusCode();

        // A JSON null body throws rather than returning null, so null only ever means not found.
        var c = await resp.Content.ReadFromJsonAsync<Customer>(ct)
                ?? throw new InvalidOperationException("ota.provider.example returned no customer record.");
        AppLog.Write("CUSTOMER", $"Matched {customerId} -> {c.Name}");
        return c;
    }
}
