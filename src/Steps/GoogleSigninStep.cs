/*
 * Runs a wizard step that gets a Google account onto the TV over ADB. On load it polls the
 * selected TV until it reports boot completed, then enables the action buttons and checks whether
 * an account is already there. The operator then clicks the numbered buttons in order: open the
 * add-account screen, type the email, send Enter, type the password, send Enter, and verify by
 * searching the `dumpsys account` output. A shared _busy flag keeps click handlers from sending
 * overlapping ADB commands. Credentials that pass verification are saved to settings so later runs
 * start prefilled.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using HotelTvProvisioner.Adb;

namespace HotelTvProvisioner.Steps;

/// <summary>
/// Google account sign-in on the TV.
///
/// Opens Google's add-account screen over ADB:
///   am start -a android.settings.ADD_ACCOUNT_SETTINGS --esa account_types com.google
/// then types the email and password over ADB (keycode 66 to submit). The operator handles any
/// extra prompts on the TV with the remote. Verification reads `dumpsys account`.
/// </summary>
public partial class GoogleSigninStep : UserControl
{
    private readonly ProvisionerState _state;
    private readonly AppSettings _settings;
    private readonly Action _next;
    private readonly Action _back;
    /// <summary>
    /// Created in ConnectAsync as soon as a TV is selected, before any connection succeeds; stays
    /// null only when no device was selected.
    /// </summary>
    private AdbClient? _adb;
    /// <summary>
    /// Set by each command handler for the length of its ADB call and cleared in a finally, so a
    /// second click during a command is ignored.
    /// </summary>
    private bool _busy;

    public GoogleSigninStep(ProvisionerState state, AppSettings settings, Action next, Action back)
    {
        InitializeComponent();
        _state = state;
        _settings = settings;
        _next = next;
        _back = back;

        // Prefill from saved settings; Verify_Click writes these back only after a successful
        // check.
        if (!string.IsNullOrEmpty(_settings.GoogleEmail)) EmailBox.Text = _settings.GoogleEmail;
        if (!string.IsNullOrEmpty(_settings.GooglePassword)) PwBox.Password = _settings.GooglePassword;

        // Loaded is async void, so this catch keeps exceptions that escape ConnectAsync's own
        // per-attempt handling, such as from the account check, from going unhandled; it leaves
        // only Verify enabled for a retry.
        Loaded += async (_, _) =>
        {
            try
            {
                await ConnectAsync();
            }
            catch (Exception ex)
            {
                AppLog.Write("GOOGLE", "ConnectAsync failed: " + ex.GetType().Name + ": " + ex.Message);
                ConnText.Text = "Could not reach the TV automatically. Make sure it is powered on and back on the network, then click \"6. Check the sign-in worked\" to retry.";
                VerifyButton.IsEnabled = true;
            }
        };
    }

    private string Email => EmailBox.Text.Trim();

    /// <summary>
    /// Reads whichever password box is in use; ShowPwCheck_Changed copies the value across on each
    /// toggle, so both agree at that moment.
    /// </summary>
    private string Password => ShowPwCheck.IsChecked == true ? PwPlainBox.Text : PwBox.Password;

    private async Task ConnectAsync()
    {
        if (_state.SelectedDevice == null)
        {
            ConnText.Text = "No TV selected — go Back and pick the TV again.";
            return;
        }

        _adb = new AdbClient(_state.AdbPath) { Target = _state.SelectedDevice.IpPort };
        // 18 attempts with a 5 s pause after each gives about 90 s before giving up, including the
        // pause after the last attempt.
        for (var attempt = 1; attempt <= 18; attempt++) // ~90s
        {
            ConnText.Text = attempt == 1
                ? "Waiting for the TV to finish restarting…"
                : $"Waiting for the TV to finish restarting… (attempt {attempt})";
            try
            {
                // Short-circuits: getprop runs only if the connect returned true, and success
                // needs its trimmed output to be exactly "1". The `is var r` pattern always
                // matches and only names the result.
                if (await _adb.ConnectAsync(_state.SelectedDevice.IpPort) &&
                    await _adb.ShellAsync("getprop sys.boot_completed") is var r && r.Success &&
                    r.Stdout.Trim() == "1")
                {
                    ConnText.Text = "Connected to the TV.";
                    SetButtons(true);
                    // If a Google account is already present, say so — the step is then effectively done.
                    await CheckExistingAccountAsync();
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                // A cancellation is logged as the TV still rebooting, and the loop keeps retrying.
                AppLog.Write("GOOGLE", $"connect attempt {attempt}: TV not reachable yet (still rebooting)");
            }
            catch (Exception ex)
            {
                AppLog.Write("GOOGLE", $"connect attempt {attempt} failed: {ex.GetType().Name}: {ex.Message}");
            }

            await Task.Delay(5000);
        }

        // Because _adb is already set, a later Verify click runs dumpsys directly and calls
        // ConnectAsync again only if that command fails.
        ConnText.Text = "Could not reach the TV. Make sure it is powered on and on the hotel network, then click \"6. Check the sign-in worked\" to retry the connection.";
        VerifyButton.IsEnabled = true;
    }

    /// <summary>
    /// If an email is entered, it counts as present when that email appears anywhere in the dump,
    /// ignoring case. Otherwise any Google account marker counts; unlike Verify_Click, this also
    /// accepts "com.google}". A failed command is silently ignored.
    /// </summary>
    private async Task CheckExistingAccountAsync()
    {
        if (_adb == null) return;
        var acct = await _adb.ShellAsync("dumpsys account");
        if (!acct.Success) return;
        var text = acct.Combined;
        var email = Email;
        if (!string.IsNullOrEmpty(email)
                ? text.Contains(email, StringComparison.OrdinalIgnoreCase)
                : text.Contains("type=com.google", StringComparison.OrdinalIgnoreCase) ||
                  text.Contains("com.google}", StringComparison.OrdinalIgnoreCase))
            MarkSignedIn();
    }

    /// <summary>
    /// Enables the layout's Next button but leaves SignedInText alone; Verify_Click fills that in.
    /// </summary>
    private void MarkSignedIn()
    {
        SignedInBanner.Visibility = Visibility.Visible;
        Layout.NextEnabled = true;
        StatusText.Text = "";
        AppLog.Write("GOOGLE", "Google account present on the TV");
    }

    /// <summary>
    /// Typing the email needs only an email; typing the password needs both. For example, with an
    /// email but an empty password, button 2 is enabled and button 4 disabled.
    /// </summary>
    private void SetButtons(bool enabled)
    {
        var haveCreds = !string.IsNullOrEmpty(Email) && !string.IsNullOrEmpty(Password);
        OpenSigninButton.IsEnabled = enabled;
        TypeEmailButton.IsEnabled = enabled && !string.IsNullOrEmpty(Email);
        TypePasswordButton.IsEnabled = enabled && haveCreds;
        PressNextButton.IsEnabled = enabled;
        PressNextButton2.IsEnabled = enabled;
        VerifyButton.IsEnabled = enabled;
    }

    /// <summary>
    /// Does nothing until an AdbClient exists, so edits made before ConnectAsync gets that far
    /// leave the buttons as they are.
    /// </summary>
    private void OnEntryChanged(object sender, RoutedEventArgs e)
    {
        if (_adb != null) SetButtons(true);
    }

    private void ShowPwCheck_Changed(object sender, RoutedEventArgs e)
    {
        // Keep the two password boxes in sync (plain box only used while showing).
        if (ShowPwCheck.IsChecked == true)
        {
            PwPlainBox.Text = PwBox.Password;
            PwPlainBox.Visibility = Visibility.Visible;
            PwBox.Visibility = Visibility.Collapsed;
        }
        else
        {
            PwBox.Password = PwPlainBox.Text;
            PwPlainBox.Visibility = Visibility.Collapsed;
            PwBox.Visibility = Visibility.Visible;
        }
    }

    private async void OpenSignin_Click(object sender, RoutedEventArgs e)
    {
        // Returns silently if no client exists or another command is running.
        if (_adb == null || _busy) return;
        _busy = true;
        try
        {
            StatusText.Text = "Opening Google sign-in on the TV…";
            var r = await _adb.ShellAsync("am start -a android.settings.ADD_ACCOUNT_SETTINGS --esa account_types com.google");
            StatusText.Text = r.Success
                ? "The TV should now show Google's sign-in page. Select the email box with the remote, then click button 2."
                : "Could not open the sign-in screen: " + r.Combined.Trim();
            AppLog.Write("GOOGLE", $"open add-account: exit={r.ExitCode}");
        }
        finally
        {
            _busy = false;
        }
    }

    private async void TypeEmail_Click(object sender, RoutedEventArgs e) => await TypeFieldAsync(Email, "email");

    private async void TypePassword_Click(object sender, RoutedEventArgs e) => await TypeFieldAsync(Password, "password");

    /// <summary>
    /// Sends one `input text` command per character so each can be escaped on its own. For example,
    /// "a b" becomes 'a', then %s, then 'b'. It stops at the first failed command, leaving whatever
    /// was already typed in the TV field.
    /// </summary>
    private async Task TypeFieldAsync(string value, string what)
    {
        if (_adb == null || _busy || string.IsNullOrEmpty(value)) return;
        _busy = true;
        try
        {
            StatusText.Text = "Typing the " + what + " on the TV — do not press anything…";
            foreach (var ch in value)
            {
                // '@' and most symbols survive "adb shell input text"; space must be %s.
                var arg = ch == ' ' ? "%s" : EscapeForShell(ch);
                var r = await _adb.ShellAsync("input text " + arg);
                if (!r.Success)
                {
                    StatusText.Text = "Typing failed partway: " + r.Combined.Trim() + " — clear the box on the TV and try again.";
                    AppLog.Write("GOOGLE", "type " + what + " failed: " + r.Combined.Trim());
                    return;
                }

                // Waits 400 ms after '@' and 90 ms after any other character before sending the
                // next one.
                await Task.Delay(ch == '@' ? 400 : 90); // let the TV field absorb each chunk
            }

            StatusText.Text = what == "email"
                ? "Email typed. Click \"3. Press Next on the TV\", then select the password box on the TV with the remote."
                : "Password typed. Click \"5. Press Next on the TV\", accept Google's terms on the TV if asked, then click button 6.";
            AppLog.Write("GOOGLE", $"typed {what} ({value.Length} chars)");
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Wraps the character in single quotes so the device shell passes it literally; x becomes 'x'.
    /// A single quote cannot sit inside single quotes, so it is wrapped in double quotes instead.
    /// </summary>
    private static string EscapeForShell(char ch)
    {
        // Quote each character singly; ' needs an escaped form.
        if (ch == '\'') return "\"'\"";
        return "'" + ch + "'";
    }

    private async void PressNext_Click(object sender, RoutedEventArgs e)
    {
        if (_adb == null || _busy) return;
        _busy = true;
        try
        {
            // Keycode 66 is Android's Enter key, which submits the focused field on the TV.
            var r = await _adb.ShellAsync("input keyevent 66");
            StatusText.Text = r.Success ? "Sent Next / Enter to the TV." : "Failed: " + r.Combined.Trim();
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// With no client yet, a click acts as a connection retry. _busy is cleared right after dumpsys
    /// returns, so the later ConnectAsync or MarkSignedIn calls run without the guard.
    /// </summary>
    private async void Verify_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (_adb == null)
        {
            await ConnectAsync();
            return;
        }

        _busy = true;
        StatusText.Text = "Checking the TV's accounts…";
        AdbResult r;
        try
        {
            r = await _adb.ShellAsync("dumpsys account");
        }
        finally
        {
            _busy = false;
        }
        // A failed dumpsys is taken as a lost connection and restarts the full polling loop.
        if (!r.Success)
        {
            StatusText.Text = "Lost the TV connection — reconnecting…";
            await ConnectAsync();
            return;
        }

        var text = r.Combined;
        var email = Email;
        // The same matching as CheckExistingAccountAsync, except that without an email only
        // "type=com.google" counts.
        if (!string.IsNullOrEmpty(email)
                ? text.Contains(email, StringComparison.OrdinalIgnoreCase)
                : text.Contains("type=com.google", StringComparison.OrdinalIgnoreCase))
        {
            MarkSignedIn();
            SignedInText.Text = string.IsNullOrEmpty(email)
                ? "Signed in — a Google account is on the TV. You can continue."
                : "Signed in as " + email + ". You can continue.";
            StatusText.Text = "";
            // Persist the working credentials — lets a later run redo this in seconds.
            if (!string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(Password))
            {
                _settings.GoogleEmail = email;
                _settings.GooglePassword = Password;
                _settings.Save();
            }
        }
        else
        {
            StatusText.Text = "No Google account on the TV yet. Finish the sign-in on the TV screen (it can take a few seconds after Google's spinner), then click this again.";
        }
    }

    /// <summary>
    /// Moves on without any account check; only the log records the skip.
    /// </summary>
    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        AppLog.Write("GOOGLE", "Sign-in skipped by operator");
        _next();
    }

    private void Layout_Back(object sender, RoutedEventArgs e) => _back();

    private void Layout_Next(object sender, RoutedEventArgs e) => _next();
}
