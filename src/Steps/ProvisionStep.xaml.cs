/*
 * Runs the provisioning script as soon as the control loads and shows its live progress and final
 * outcome. Step statuses come back through a Progress reporter into OnStepUpdate, which adds or
 * refreshes one StepRow per step name and appends a text line to _logTail. The same
 * InstallerTelemetry instance is handed to the script, gets the hardware id once known, and is
 * finished with the collected log tail on both the success and the exception path. Next stays
 * disabled until a result banner has been shown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using HotelTvProvisioner.Adb;
using HotelTvProvisioner.Provisioning;

namespace HotelTvProvisioner.Steps;

public partial class ProvisionStep : UserControl
{
    private readonly ProvisionerState _state;
    private readonly Action _next;
    /// <summary>
    /// Bound to StepsList; one row per distinct step name, in the order each name first reported.
    /// </summary>
    private readonly ObservableCollection<StepRow> _rows = new();
    /// <summary>
    /// Plain-text history of every status update, passed to telemetry when the run finishes.
    /// </summary>
    private readonly List<string> _logTail = new();

    public ProvisionStep(ProvisionerState state, Action next, Action back)
    {
        InitializeComponent();
        _state = state;
        _next = next;
        StepsList.ItemsSource = _rows;
        Loaded += async (_, _) => await RunAsync();
    }

    private async Task RunAsync()
    {
        var adb = new AdbClient(_state.AdbPath);
        // Progress captures the synchronization context it is created on, here the UI thread, so
        // OnStepUpdate can touch _rows and bound controls directly.
        var progress = new Progress<ProvisionStepStatus>(OnStepUpdate);
        var installerVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        var versionStr = installerVersion is not null
            ? $"{installerVersion.Major}.{installerVersion.Minor}.{installerVersion.Build}"
            : "1.9";

        // Install telemetry, disposed when the run ends.
        await using var telemetry = new InstallerTelemetry(_state.CustomerId, Guid.NewGuid().ToString());
        telemetry.Start(_state, versionStr, "");

        // Lets the script ask a yes/no question from any thread: the dialog runs on the dispatcher
        // and the task yields true only for Yes.
        Func<string, Task<bool>> promptForCast = msg => Dispatcher.InvokeAsync(() =>
            MessageBox.Show(Window.GetWindow(this), msg, "Enable casting on the TV",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes).Task;

        var script = new ProvisionScript(adb, _state, progress, null, telemetry, promptForCast);
        ProvisionResult result;
        try
        {
            result = await script.RunAsync();
        }
        catch (Exception ex)
        {
            // On an exception the failure is still reported and Next enabled so the operator is
            // not stuck; the return skips the normal reporting so FinishAsync runs once.
            ShowResult(false, "Unexpected failure: " + ex.Message);
            await telemetry.FinishAsync(false, "Unexpected failure: " + ex.Message, _logTail);
            Layout.NextEnabled = true;
            return;
        }

        // Stamp the hardware id on the final callback if one is known by now.
        if (!string.IsNullOrEmpty(_state.HardwareId))
        {
            telemetry.SetHardwareId(_state.HardwareId);
        }

        if (result.Success)
        {
            ShowResult(true, $"All set. The TV is now provisioned as room {_state.RoomNumber}.");
        }
        else
        {
            // Falls back to a generic message when the script gives no reason.
            ShowResult(false, result.FailureReason ?? "Provisioning failed.");
        }

        await telemetry.FinishAsync(result.Success, result.Success ? null : result.FailureReason, _logTail);
        Layout.NextEnabled = true;
    }

    private void OnStepUpdate(ProvisionStepStatus s)
    {
        // E.g. state Ok, name "Install app", detail "v2" gives "OK: Install app — v2"; an empty
        // detail drops the dash part.
        _logTail.Add($"{s.State.ToString().ToUpperInvariant()}: {s.Name}" + (string.IsNullOrEmpty(s.Detail) ? "" : " — " + s.Detail));
        // Rows are matched by Name, so a later status for the same step updates its row instead of
        // adding a duplicate.
        var row = _rows.FirstOrDefault(r => r.Name == s.Name);
        if (row is null)
        {
            _rows.Add(new StepRow(s));
        }
        else
        {
            row.Update(s);
        }
    }

    private void ShowResult(bool ok, string text)
    {
        Layout.Title = ok ? "Done." : "Provisioning failed";
        Layout.Subtitle = ok
            ? "You can move on to the next TV when ready."
            : "Read the message below, fix the underlying issue on the TV, then run the wizard again.";

        ResultText.Text = text;
        // Green on success and red on failure, the same colours StepRow uses for Ok and Failed.
        ResultBanner.Background = new SolidColorBrush(ok ? Color.FromRgb(46, 125, 50) : Color.FromRgb(198, 40, 40));
        ResultBanner.Visibility = Visibility.Visible;
    }

    private void Layout_Next(object sender, RoutedEventArgs e) => _next();

    /// <summary>
    /// Per-step view model; its setters raise PropertyChanged so the bound list redraws a row in
    /// place on each update.
    /// </summary>
    public sealed class StepRow : INotifyPropertyChanged
    {
        public string Name { get; }
        private string _glyph = "…";
        public string Glyph
        {
            get => _glyph;
            private set { _glyph = value; OnChanged(nameof(Glyph)); }
        }
        private Brush _glyphBrush = Brushes.Gray;
        public Brush GlyphBrush
        {
            get => _glyphBrush;
            private set { _glyphBrush = value; OnChanged(nameof(GlyphBrush)); }
        }
        private string _detail = "";
        public string Detail
        {
            get => _detail;
            // DetailVisible is computed from _detail, so its change is raised here too.
            private set { _detail = value; OnChanged(nameof(Detail)); OnChanged(nameof(DetailVisible)); }
        }
        public Visibility DetailVisible => string.IsNullOrEmpty(_detail) ? Visibility.Collapsed : Visibility.Visible;

        public StepRow(ProvisionStepStatus s)
        {
            Name = s.Name;
            Update(s);
        }

        /// <summary>
        /// Maps the step state to a glyph and colour; an unrecognised state shows "?" in gray, and
        /// a null detail becomes empty.
        /// </summary>
        public void Update(ProvisionStepStatus s)
        {
            (string g, Brush b) = s.State switch
            {
                StepState.Pending => ("…", Brushes.Gray),
                StepState.Running => ("•", Brushes.DodgerBlue),
                StepState.Ok => ("✓", new SolidColorBrush(Color.FromRgb(46, 125, 50))),
                StepState.Warn => ("!", new SolidColorBrush(Color.FromRgb(237, 108, 2))),
                StepState.Failed => ("✗", new SolidColorBrush(Color.FromRgb(198, 40, 40))),
                _ => ("?", Brushes.Gray),
            };
            Glyph = g; GlyphBrush = b; Detail = s.Detail ?? "";
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
