/*
 * A wizard step that fills the shared ProvisionerState with Wi-Fi credentials, or a choice to skip
 * Wi-Fi, and saves that choice to AppSettings. The constructor picks one of three views from the
 * saved settings: the skipped banner, the saved-credentials banner, or the entry form. The buttons
 * switch between these views. Layout_Next checks which view is visible to decide what to copy into
 * state and settings before it calls the next callback. Skip does not go through Layout_Next and
 * advances at once.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace HotelTvProvisioner.Steps;

public partial class WifiStep : UserControl
{
    private readonly ProvisionerState _state;
    private readonly AppSettings _settings;
    /// <summary>
    /// Navigation callbacks from the host; _next is called both by Layout_Next and directly by
    /// SkipButton_Click.
    /// </summary>
    private readonly Action _next, _back;

    public WifiStep(ProvisionerState state, AppSettings settings, Action next, Action back)
    {
        InitializeComponent();
        _state = state;
        _settings = settings;
        _next = next;
        _back = back;

        // The skip preference is checked first, so when a skip is saved along with credentials,
        // the skipped banner still wins.
        if (_settings.SkipWifiByDefault)
        {
            // Previously used skip — show the silent-skip banner, leave Next enabled.
            ShowSkipped();
            // Pre-populate state for the log; it'll be marked skipped if Next is pressed.
            _state.SkipWifi = true;
            Layout.NextEnabled = true;
        }
        else if (!string.IsNullOrEmpty(_settings.WifiSsid) && !string.IsNullOrEmpty(_settings.WifiPassword))
        {
            // Saved creds exist — show "connect with these" banner.
            ShowSaved(_settings.WifiSsid);
            // State is filled here so that Layout_Next, seeing the saved banner, only has to clear
            // the skip flag.
            _state.WifiSsid = _settings.WifiSsid;
            _state.WifiPassword = _settings.WifiPassword;
            _state.SkipWifi = false;
            Layout.NextEnabled = true;
        }
        else
        {
            // Fresh run — show the entry form.
            Loaded += (_, _) => SsidBox.Focus();
        }
    }

    /// <summary>
    /// After ShowSaved or ShowSkipped exactly one of the three views is visible, and Layout_Next
    /// relies on that to choose what to save.
    /// </summary>
    private void ShowSaved(string ssid)
    {
        SavedSsidRun.Text = ssid;
        SavedBanner.Visibility = Visibility.Visible;
        EntryPanel.Visibility = Visibility.Collapsed;
        SkippedBanner.Visibility = Visibility.Collapsed;
    }

    private void ShowSkipped()
    {
        SkippedBanner.Visibility = Visibility.Visible;
        SavedBanner.Visibility = Visibility.Collapsed;
        EntryPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Prefills the form from settings, not from state, and then re-checks both fields, so Next
    /// turns off if either saved value is blank.
    /// </summary>
    private void ChangeWifiButton_Click(object sender, RoutedEventArgs e)
    {
        SavedBanner.Visibility = Visibility.Collapsed;
        SkippedBanner.Visibility = Visibility.Collapsed;
        EntryPanel.Visibility = Visibility.Visible;
        SsidBox.Text = _settings.WifiSsid;
        PwBox.Password = _settings.WifiPassword;
        // Both password controls get the value, so it appears whichever way ShowPwCheck is set.
        PwPlainBox.Text = _settings.WifiPassword;
        SsidBox.Focus();
        SsidBox.SelectAll();
        UpdateNextEnabled();
    }

    /// <summary>
    /// Clears the saved skip preference and persists it at once, then shows the saved banner if
    /// both credentials exist, otherwise an empty entry form.
    /// </summary>
    private void EnterWifiButton_Click(object sender, RoutedEventArgs e)
    {
        _settings.SkipWifiByDefault = false;
        _settings.Save();
        SkippedBanner.Visibility = Visibility.Collapsed;
        _state.SkipWifi = false;

        if (!string.IsNullOrEmpty(_settings.WifiSsid) && !string.IsNullOrEmpty(_settings.WifiPassword))
        {
            ShowSaved(_settings.WifiSsid);
            _state.WifiSsid = _settings.WifiSsid;
            _state.WifiPassword = _settings.WifiPassword;
            Layout.NextEnabled = true;
        }
        else
        {
            EntryPanel.Visibility = Visibility.Visible;
            SsidBox.Focus();
            UpdateNextEnabled();
        }
    }

    /// <summary>
    /// Blanks the credentials in state and persists the skip, so the next run opens on the skipped
    /// banner.
    /// </summary>
    private void SkipButton_Click(object sender, RoutedEventArgs e)
    {
        _state.SkipWifi = true;
        _state.WifiSsid = "";
        _state.WifiPassword = "";
        _settings.SkipWifiByDefault = true;
        _settings.Save();
        _next();
    }

    /// <summary>
    /// Copies the password from whichever control was visible into the one about to be shown, so
    /// the typed value survives the toggle.
    /// </summary>
    private void ShowPwCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (ShowPwCheck.IsChecked == true)
        {
            PwPlainBox.Text = PwBox.Password;
            PwPlainBox.Visibility = Visibility.Visible;
            PwBox.Visibility = Visibility.Collapsed;
        }
        else
        {
            PwBox.Password = PwPlainBox.Text;
            PwBox.Visibility = Visibility.Visible;
            PwPlainBox.Visibility = Visibility.Collapsed;
        }
    }

    private string CurrentPassword =>
        ShowPwCheck.IsChecked == true ? PwPlainBox.Text : PwBox.Password;

    private void OnEntryChanged(object sender, RoutedEventArgs e) => UpdateNextEnabled();

    /// <summary>
    /// A blank or whitespace-only SSID or password keeps Next disabled; for example, an SSID of "
    /// " fails.
    /// </summary>
    private void UpdateNextEnabled() =>
        Layout.NextEnabled = !string.IsNullOrWhiteSpace(SsidBox.Text) && !string.IsNullOrWhiteSpace(CurrentPassword);

    private void Layout_Next(object sender, RoutedEventArgs e)
    {
        if (EntryPanel.Visibility == Visibility.Visible)
        {
            // User entered new credentials.
            _state.SkipWifi = false;
            // Only the SSID is trimmed; the password is stored as typed, so its leading and
            // trailing spaces are kept.
            _state.WifiSsid = SsidBox.Text.Trim();
            _state.WifiPassword = CurrentPassword;
            // Overwrites and persists the saved credentials, so the next run starts on the saved
            // banner with these values.
            _settings.SkipWifiByDefault = false;
            _settings.WifiSsid = _state.WifiSsid;
            _settings.WifiPassword = _state.WifiPassword;
            _settings.Save();
        }
        else if (SavedBanner.Visibility == Visibility.Visible)
        {
            // State.WifiSsid/Password already set in the constructor. Just clear the skip flag.
            _state.SkipWifi = false;
        }
        // SkippedBanner visible: SkipWifi was already set to true by the constructor; keep it.
        _next();
    }
    private void Layout_Back(object sender, RoutedEventArgs e) => _back();
}
