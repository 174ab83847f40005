namespace HotelTvProvisioner;

/// <summary>
/// Shared state passed between wizard steps.
/// </summary>
public sealed class ProvisionerState
{
    public Adb.DiscoveredDevice? SelectedDevice { get; set; }
    /// <summary>TV brand chosen on the ConfigureStep. Defaults to Skyworth.</summary>
    public TvBrand Brand { get; set; }
    public string RoomNumber { get; set; } = "";
    /// <summary>Display label of the site. Set by CustomerStep.</summary>
    public string Location { get; set; } = "";
    /// <summary>Per-customer CastServer URL. Empty if no matching customer (single-customer setup).</summary>
    public string CastServerUrl { get; set; } = "";
    public string AdbPath { get; set; } = "";
    /// <summary>WiFi credentials captured on the WifiStep (per TV). Empty if skipped by tech.</summary>
    public string WifiSsid { get; set; } = "";
    public string WifiPassword { get; set; } = "";
    /// <summary>Selected customer id, e.g. "customer-0001". Used by DoneStep for CUSTOMER_ID in setup guide.</summary>
    public string CustomerId { get; set; } = "";
    /// <summary>Selected customer friendly name for the Done-step summary.</summary>
    public string CustomerName { get; set; } = "";
    /// <summary>Hardware ID (e.g. "75CUST1840_1-...") for sticky-name reregistration. Empty if not yet captured.</summary>
    public string HardwareId { get; set; } = "";
    /// <summary>"primary" or "cloned" — cloning role. Captured on DiscoverStep from the TV's own view (var csn_role), NEVER from production metadata. Drives the DONE-step Google-deactivation prompt.</summary>
    public string TvRole { get; set; } = "primary";
    /// <summary>D1 lookup result. Non-null only when the TV's HardwareId matched an existing TV_Registrations row — i.e. this is a swap (the TV was seen before and may have been swapped out). DiscoverStep fires the D1 HTTP call as a background task and stores the Task on ExistingRegistrationLookup; ConfigureStep awaits the task with a short timeout and copies result here.</summary>
    public Provisioning.ExistingRegistration? ExistingRegistration { get; set; }
    /// <summary>Background D1 lookup task kicked off by DiscoverStep once HardwareId is captured. Null if the lookup wasn't started.</summary>
    public System.Threading.Tasks.Task? ExistingRegistrationLookup { get; set; }
    /// <summary>Set when the tech checks "No WiFi at this site" (e.g. offline at sea).
    /// ProvisionStep checks this to decide whether to push the WiFi JSON. The SSID/password fields are
    /// preserved (so the tech can re-enable WiFi by unchecking) but ProvisionStep skips the push.</summary>
    public bool SkipWifi { get; set; }
}
