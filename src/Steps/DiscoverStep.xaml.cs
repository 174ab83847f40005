using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using HotelTvProvisioner.Adb;
using HotelTvProvisioner.Provisioning;

namespace HotelTvProvisioner.Steps;

public partial class DiscoverStep : System.Windows.Controls.UserControl
{
    private readonly ProvisionerState _state;
    private readonly System.Action _next;
    private readonly System.Action _back;

    public DiscoverStep(ProvisionerState state, System.Action next, System.Action back)
    {
        InitializeComponent();
        _state = state;
        _next = next;
        _back = back;
        // The prefill waits for Loaded, so the text box exists and can take focus.
        Loaded += (_, _) =>
        {
            PrefillSubnet();
            IpBox.Focus();
        };
    }

    /// <summary>
    /// Pre-fills the IP box with this machine's own subnet prefix (e.g. "192.168.1.") — the TV is on the
    /// same WiFi as the laptop, so the staffer usually only has to type the last octet. Takes the first
    /// candidate; if that turns out wrong (multi-NIC laptop), they can just clear the box and retype.
    /// </summary>
    private void PrefillSubnet()
    {
        try
        {
            var subnets = NetworkScan.GetLocalIPv4Subnets().ToList();
            if (subnets.Count == 0)
            {
                return;
            }

            // Only the first subnet is used. On a laptop with several adapters it may be the wrong
            // one, and staff can clear the box.
            var prefix = subnets[0] + ".";
            IpBox.Text = prefix;
            IpBox.CaretIndex = IpBox.Text.Length;
            AppLog.Write("DISCOVER", $"Pre-filled IP box with subnet {prefix}* (candidates: {string.Join(", ", subnets)})");
        }
        catch (System.Exception ex)
        {
            // A failed prefill only leaves the box empty; staff can still type the full IP.
            AppLog.Write("DISCOVER", "Subnet pre-fill failed (non-fatal): " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private async void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        await ConnectAsync();
    }

    private async void IpBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            await ConnectAsync();
        }
    }

    private async Task ConnectAsync()
    {
        var raw = (IpBox.Text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
        {
            StatusText.Text = "Enter the TV's IP first.";
            return;
        }

        // An "ip:port" entry is checked on its IP part only, while the full raw text is passed to
        // the probe so the port is kept.
        var ipPart = raw.Contains(':') ? raw.Substring(0, raw.IndexOf(':')) : raw;
        if (!IPAddress.TryParse(ipPart, out _))
        {
            StatusText.Text = $"\"{raw}\" isn't a valid IP.";
            return;
        }

        ConnectButton.IsEnabled = false;
        IpBox.IsEnabled = false;
        ConnectedBanner.Visibility = System.Windows.Visibility.Collapsed;
        Layout.NextEnabled = false;
        StatusText.Text = "Connecting…";

        try
        {
            var adb = new AdbClient(_state.AdbPath);
            await adb.StartServerAsync();

            var progress = new System.Progress<string>(msg => StatusText.Text = msg);
            var target = await NetworkScan.ProbeAsync(adb, raw, progress);

            if (target == null)
            {
                // Probe progress may already have left a more specific error in StatusText; the
                // generic message only replaces the placeholder or empty text.
                if (string.IsNullOrWhiteSpace(StatusText.Text) || StatusText.Text == "Connecting…")
                {
                    StatusText.Text = $"Could not reach {raw}. Check the TV is on, on this WiFi, and that Network ADB is enabled.";
                }
                return;
            }

            _state.SelectedDevice = target;
            AppLog.Write("DISCOVER", $"Selected -> {target.IpPort} (mfg=\"{target.Manufacturer}\" model=\"{target.Model}\")");
            ConnectedDeviceRun.Text = $"{target.Manufacturer} {target.Model}";
            ConnectedIpRun.Text = $"{target.IpPort}   ·   Android {target.AndroidVersion}";
            ConnectedBanner.Visibility = System.Windows.Visibility.Visible;
            StatusText.Text = "";
            Layout.NextEnabled = true;

            // Kick off an existing-registration lookup for this TV in the background so it doesn't block this
            // step; later steps can await it via state.ExistingRegistrationLookup.
            _state.ExistingRegistrationLookup = LookupExistingRegistrationAsync(target.IpPort);
        }
        catch (System.Exception ex)
        {
            StatusText.Text = $"Failed: {ex.Message}";
            AppLog.Write("DISCOVER", "ConnectAsync threw: " + ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            ConnectButton.IsEnabled = true;
            IpBox.IsEnabled = true;
        }
    }

    /// <summary>
    /// Reads the connected TV's hardware ID and looks it up in the portal. Runs in the background as soon as
    /// DiscoverStep finds the TV. Any failure is logged and silently ignored (state.ExistingRegistration just
    /// stays null).
    /// </summary>
    private async Task LookupExistingRegistrationAsync(string ipPort)
    {
        // Clear every time this runs — any value from a previous TV selection is stale for a different
        // device and must not leak through.
        _state.HardwareId = "";
        // These fields are cleared before any await, so a previous TV's hardware ID or
        // registration can't be read for this device while the lookup runs.
        _state.ExistingRegistration = null;

        try
        {
            var client = new AdbClient(_state.AdbPath) { Target = ipPort };
            var hwid = await HardwareId.ReadAsync(client);
            // A lookup for a TV that is no longer the selected one (staff connected another TV
            // meanwhile) writes nothing, so it can't overwrite that TV's values.
            if (_state.SelectedDevice?.IpPort != ipPort) return;
            // The hardware ID is stored even when blank; a blank ID skips the portal lookup, and
            // ExistingRegistration stays null.
            _state.HardwareId = hwid;
            if (string.IsNullOrWhiteSpace(hwid))
            {
                return;
            }

            var existing = await PortalRegistration.LookupExistingAsync(hwid);
            if (_state.SelectedDevice?.IpPort != ipPort) return;
            _state.ExistingRegistration = existing;
            AppLog.Write("DISCOVER", _state.ExistingRegistration == null
                ? $"Lookup for {ipPort} hwid={hwid}: no existing registration"
                : $"Lookup for {ipPort} hwid={hwid}: already provisioned room={_state.ExistingRegistration.RoomNumber} customer={_state.ExistingRegistration.CustomerId}");
        }
        catch (System.Exception ex)
        {
            // Errors are logged and swallowed, so the task never faults and awaiting it never
            // throws; a failed lookup looks the same as "not registered".
            AppLog.Write("DISCOVER", $"Background lookup for {ipPort} failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private void Layout_Next(object sender, RoutedEventArgs e)
    {
        _next();
    }

    private void Layout_Back(object sender, RoutedEventArgs e)
    {
        _back();
    }
}
