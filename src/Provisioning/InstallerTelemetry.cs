using System.Net.Http;
using System.Net.Http.Json;

namespace HotelTvProvisioner.Provisioning;

/// <summary>
/// Reports one provisioning session to the portal: each call becomes one JSON POST to
/// <c>/api/installer/telemetry</c>, sent in order in the background. A failed post is logged
/// and dropped, so telemetry never fails or holds up a provision. Disposing waits for posts
/// still in flight.
/// </summary>
public sealed class InstallerTelemetry : IAsyncDisposable
{
    private readonly string _customerId;
    private readonly string _sessionId;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly object _gate = new();
    private Task _chain = Task.CompletedTask;
    private string? _hardwareId;

    public InstallerTelemetry(string customerId, string sessionId)
    {
        _customerId = customerId;
        _sessionId = sessionId;
        _http.DefaultRequestHeaders.Add("User-Agent", "HotelTvProvisioner/1.0");
    }

    public void Start(ProvisionerState state, string installerVersion, string note) =>
        Send("start", new Dictionary<string, object?>
        {
            ["tvIpPort"] = state.SelectedDevice?.IpPort,
            ["tvModel"] = state.SelectedDevice?.Model,
            ["roomNumber"] = state.RoomNumber,
            ["installerVersion"] = installerVersion,
            ["note"] = note,
        });

    public void Step(string name, string state, string? detail) =>
        Send("step", new Dictionary<string, object?> { ["name"] = name, ["state"] = state, ["detail"] = detail });

    /// <summary>Sent with the finish event.</summary>
    public void SetHardwareId(string hardwareId) => _hardwareId = hardwareId;

    /// <summary>Completes once the finish event, and every event before it, has been sent or dropped.</summary>
    public Task FinishAsync(bool success, string? failureReason, IEnumerable<string> logTail) =>
        Send("finish", new Dictionary<string, object?>
        {
            ["success"] = success,
            ["failureReason"] = failureReason,
            ["logTail"] = logTail.ToArray(),
            ["hardwareId"] = _hardwareId,
        });

    public async ValueTask DisposeAsync()
    {
        Task pending;
        lock (_gate) pending = _chain;
        await pending;
        _http.Dispose();
    }

    /// <summary>Queues one POST behind the ones before it and returns the task that ends with it.</summary>
    private Task Send(string eventName, Dictionary<string, object?> values)
    {
        values["sessionId"] = _sessionId;
        values["customerId"] = _customerId;
        values["event"] = eventName;
        lock (_gate) return _chain = _chain.ContinueWith(_ => PostAsync(eventName, values), TaskScheduler.Default).Unwrap();
    }

    private async Task PostAsync(string eventName, Dictionary<string, object?> body)
    {
        try
        {
            using var resp = await _http.PostAsJsonAsync(
                AppSettings.ServerUrl("https://portal.example/api/installer/telemetry"), body);
            resp.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            AppLog.Write("TELEMETRY", $"{eventName} not sent (dropped): {ex.GetType().Name}: {ex.Message}");
        }
    }
}
