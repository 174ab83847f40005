/*
 * Collects the room number, location and TV role for the selected device, writing each edit
 * straight into the shared ProvisionerState. If an existing registration is known, either at
 * construction or within three seconds of loading, a banner shows it and the form is pre-filled
 * from it; Keep advances as is, Change clears the form. Next is enabled only while the room number
 * is non-blank.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace HotelTvProvisioner.Steps;

public partial class RoomStep : UserControl
{
    private readonly ProvisionerState _state;
    private readonly Action _next;
    private readonly Action _back;

    public RoomStep(ProvisionerState state, Action next, Action back)
    {
        InitializeComponent();
        _state = state;
        _next = next;
        _back = back;

        DeviceLabel.Text = _state.SelectedDevice is { } d ? $"For: {d.DisplayLabel}" : "";

        RoomBox.Text = _state.RoomNumber;
        LocationBox.Text = _state.Location;
        // A null role counts as primary; matching ignores case, and any other value also selects
        // primary.
        switch ((_state.TvRole ?? "primary").ToLowerInvariant())
        {
            case "secondary": RoleSecondary.IsChecked = true; break;
            case "tertiary": RoleTertiary.IsChecked = true; break;
            default: RolePrimary.IsChecked = true; break;
        }
        if (_state.ExistingRegistration is not null)
        {
            ApplyExistingRegistration();
        }
        UpdateNextEnabled();

        Loaded += async (_, _) =>
        {
            RoomBox.Focus();
            // If the registration check is still running, wait briefly for it so an
            // existing registration can be shown here. Bounded at 3s: a slow check
            // must never hold the operator up.
            if (_state.ExistingRegistration is null && _state.ExistingRegistrationLookup is { } lookup)
            {
                // Exceptions here are swallowed so a failed lookup behaves like no registration.
                try { await Task.WhenAny(lookup, Task.Delay(TimeSpan.FromSeconds(3))); } catch { }
                // The visibility check stops the banner being applied a second time.
                if (_state.ExistingRegistration is not null && ExistingBanner.Visibility != Visibility.Visible)
                {
                    ApplyExistingRegistration();
                }
            }
        };
    }

    private void ApplyExistingRegistration()
    {
        var registration = _state.ExistingRegistration;
        if (registration is null) return;

        var label = string.IsNullOrWhiteSpace(registration.Location)
            ? registration.RoomNumber
            : $"{registration.RoomNumber} {registration.Location}";
        ExistingRoomRun.Text = $"Room {label}";
        // Customer ids are compared ignoring case; for another customer the banner shows that
        // customer's id instead of the current name.
        var sameCustomer = string.Equals(registration.CustomerId, _state.CustomerId, StringComparison.OrdinalIgnoreCase);
        ExistingCustomerRun.Text = sameCustomer
            ? $"  ·  {_state.CustomerName}"
            : $"  ·  for a different customer ({registration.CustomerId})";
        KeepRoomButton.Content = $"Keep room {label}";
        ExistingBanner.Visibility = Visibility.Visible;

        // Pre-fill the form so "Keep" needs no further input.
        RoomBox.Text = registration.RoomNumber;
        // Setting RoomBox.Text raises RoomBox_TextChanged, then the state is assigned directly
        // with the registration's value.
        _state.RoomNumber = registration.RoomNumber;
        LocationBox.Text = registration.Location;
        _state.Location = registration.Location;
        UpdateNextEnabled();
    }

    private void KeepRoomButton_Click(object sender, RoutedEventArgs e)
    {
        // The state already holds the registration's room and location, so no further input is
        // read.
        _next();
    }

    private void ChangeRoomButton_Click(object sender, RoutedEventArgs e)
    {
        ExistingBanner.Visibility = Visibility.Collapsed;
        // Start from a clean slate.
        RoomBox.Clear();
        _state.RoomNumber = "";
        LocationBox.Clear();
        _state.Location = "";
        UpdateNextEnabled();
        RoomBox.Focus();
    }

    private void RoomBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Trimmed before storing, e.g. " 204 " is stored as "204", then Next is re-evaluated.
        _state.RoomNumber = RoomBox.Text.Trim();
        UpdateNextEnabled();
    }

    private void LocationBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Returns early while _state is not assigned yet.
        if (_state is null) return;
        _state.Location = LocationBox.Text.Trim();
    }

    private void LocationPreset_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Content is string s)
        {
            // Going through the text box lets LocationBox_TextChanged store the trimmed value in
            // the state.
            LocationBox.Text = s;
        }
    }

    private void RoomBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter only advances when Next is enabled, i.e. a room number is present.
        if (e.Key == System.Windows.Input.Key.Enter && Layout.NextEnabled)
        {
            _next();
        }
    }

    private void Role_Checked(object sender, RoutedEventArgs e)
    {
        if (_state is null) return;
        // Any state other than secondary or tertiary checked is stored as primary.
        _state.TvRole = RoleSecondary.IsChecked == true ? "secondary"
                      : RoleTertiary.IsChecked == true ? "tertiary"
                      : "primary";
    }

    private void UpdateNextEnabled()
    {
        // A whitespace-only room number counts as empty.
        Layout.NextEnabled = !string.IsNullOrWhiteSpace(_state.RoomNumber);
    }

    private void Layout_Next(object sender, RoutedEventArgs e) => _next();
    private void Layout_Back(object sender, RoutedEventArgs e) => _back();
}
