using System.Windows;
using HotelTvProvisioner.Provisioning;

namespace HotelTvProvisioner.Steps;

/// <summary>
/// Customer selection step. The whole organisation (hotel) shares one customer record in the portal. Every TV
/// registered in a session belongs to that customer, so we lock the customer in once at the start of a session
/// and reuse it for every TV after that.
///
/// First session: staff type the Customer ID, we look it up in the portal, show the matched name as confirmation,
/// and Continue becomes enabled. Continuing saves it (in Layout_Next), so the next time the app opens the saved
/// customer is restored automatically — no retyping.
///
/// Subsequent sessions: the saved customer is shown right away with a "saved from last session" banner and
/// Continue is enabled from the start. "Change customer" lets staff look up a different one.
/// </summary>
public partial class CustomerStep : System.Windows.Controls.UserControl
{
    private readonly ProvisionerState _state;
    private readonly AppSettings _settings;
    private readonly System.Action _next;
    private readonly System.Action _back;

    /// <summary>The customer matched by the most recent successful lookup this session (null until a lookup succeeds).</summary>
    private Customer? _confirmed;

    public CustomerStep(ProvisionerState state, AppSettings settings, System.Action next, System.Action back)
    {
        InitializeComponent();
        _state = state;
        _settings = settings;
        _next = next;
        _back = back;

        if (!string.IsNullOrEmpty(_settings.CustomerId))
        {
            // Restore last session's customer — skip straight to "confirmed and ready".
            ShowSaved(_settings.CustomerId, _settings.CustomerName);
            // Without this the saved customer would show in the banner but later steps would read
            // an empty customer, since Layout_Next only copies from _confirmed, which stays null
            // until a lookup succeeds.
            _state.CustomerId = _settings.CustomerId;
            _state.CustomerName = _settings.CustomerName;
            Layout.NextEnabled = true;
        }
    }

    /// <summary>Displays the "saved customer" banner and hides the lookup form.</summary>
    private void ShowSaved(string id, string name)
    {
        SavedNameRun.Text = name;
        SavedIdRun.Text = id;
        SavedBanner.Visibility = System.Windows.Visibility.Visible;
        EntryPanel.Visibility = System.Windows.Visibility.Collapsed;
    }

    /// <summary>Deliberate swap away from the saved customer — clears everything and waits for a fresh ID.</summary>
    private void ChangeCustomerButton_Click(object sender, RoutedEventArgs e)
    {
        SavedBanner.Visibility = System.Windows.Visibility.Collapsed;
        EntryPanel.Visibility = System.Windows.Visibility.Visible;
        ResultBanner.Visibility = System.Windows.Visibility.Collapsed;
        // Pre-fill with the saved ID so confirming the same customer again only costs a keypress;
        // the text is selected so typing a new ID replaces it.
        CustomerIdBox.Text = _settings.CustomerId; // pre-fill so confirming the same one again only costs a keypress
        CustomerIdBox.Focus();
        CustomerIdBox.SelectAll();
        // Dropping the confirmation here means Continue needs a fresh successful lookup; otherwise
        // Layout_Next would keep the saved customer.
        _confirmed = null;
        Layout.NextEnabled = false;
    }

    // ---------------- Lookup flow ----------------

    private void CustomerIdBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Lookup is enabled as soon as there's anything to look up; an edit invalidates an old confirmation
        // (you must look up again) so staff can't Continue with a stale name/id pair.
        var hasText = !string.IsNullOrWhiteSpace(CustomerIdBox.Text);
        LookupButton.IsEnabled = hasText;
        // Trimmed and case-insensitive, so "  abc12" still matches a confirmed "ABC12" and keeps
        // Continue enabled. Any other edit clears the confirmation, so a stale name/ID pair can't
        // be carried forward.
        if (_confirmed != null && !string.Equals(CustomerIdBox.Text.Trim(), _confirmed.Id, System.StringComparison.OrdinalIgnoreCase))
        {
            _confirmed = null;
            ResultBanner.Visibility = System.Windows.Visibility.Collapsed;
            Layout.NextEnabled = false;
        }
    }

    private async void CustomerIdBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            await LookupAsync();
        }
    }

    private async void LookupButton_Click(object sender, RoutedEventArgs e)
    {
        await LookupAsync();
    }

    private async System.Threading.Tasks.Task LookupAsync()
    {
        var typed = CustomerIdBox.Text.Trim();
        if (string.IsNullOrEmpty(typed))
        {
            return;
        }

        // The input stays disabled while the lookup runs, so the ID can't change under a pending
        // request and Enter can't start a second lookup.
        LookupButton.IsEnabled = false;
        CustomerIdBox.IsEnabled = false;
        ShowResult("Looking up …", isError: false);

        try
        {
            var customer = await CustomerApi.FindByIdAsync(typed);
            if (customer == null)
            {
                ShowResult($"No customer found with ID \"{typed}\". Double-check the ID in the portal at tv-portal.example → Customers.", isError: true);
                // A not-found result leaves _confirmed as it was, so only the disabled Continue
                // keeps a stale match from being used.
                Layout.NextEnabled = false;
                return;
            }

            _confirmed = customer;
            ShowResult($"Found: {customer.Name}\nID: {customer.Id}\n\nClick Continue to use this customer for all TVs in this session — it will be remembered for next time.", isError: false);
            Layout.NextEnabled = true;
        }
        catch (System.Exception ex)
        {
            AppLog.Write("CUSTOMER", "Lookup failed: " + ex.GetType().Name + ": " + ex.Message);
            ShowResult("Couldn't reach tv-portal.example to look up the customer. Check the laptop's internet connection (open a browser and try loading any website) and retry.\n\nDetail: " + ex.Message, isError: true);
            Layout.NextEnabled = false;
        }
        finally
        {
            // This runs on every path, including the early return for not-found, so the form is
            // always usable again for a retry.
            LookupButton.IsEnabled = true;
            CustomerIdBox.IsEnabled = true;
        }
    }

    /// <summary>Shows the result banner — green for a confirmed match, red for an error/not-found.</summary>
    private void ShowResult(string text, bool isError)
    {
        ResultText.Text = text;
        ResultBanner.Background = isError
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(253, 236, 234))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(232, 245, 233));
        ResultBanner.BorderBrush = isError
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(229, 115, 115))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(165, 214, 167));
        ResultBanner.Visibility = System.Windows.Visibility.Visible;
    }

    // ---------------- Step navigation ----------------

    /// <summary>Locks the (potentially new) customer in and persists it for the next session, then advances.</summary>
    private void Layout_Next(object sender, RoutedEventArgs e)
    {
        // When _confirmed is null the customer restored from settings is already in _state, and
        // nothing is saved again.
        if (_confirmed != null)
        {
            _state.CustomerId = _confirmed.Id;
            _state.CustomerName = _confirmed.Name;
            _settings.CustomerId = _confirmed.Id;
            _settings.CustomerName = _confirmed.Name;
            // Saved only after a confirmed lookup, so a mistyped or unknown ID is never remembered
            // for the next session.
            _settings.Save();
        }
        _next();
    }

    private void Layout_Back(object sender, RoutedEventArgs e)
    {
        _back();
    }
}
