using System.Windows;
using System.Windows.Controls;

namespace HotelTvProvisioner.Steps;

public partial class ConfigureStep : UserControl
{
    private readonly ProvisionerState _state;
    private readonly System.Action _next;
    private readonly System.Action _back;

    public ConfigureStep(ProvisionerState state, System.Action next, System.Action back)
    {
        const string LogTag = "CONFIGURE";
        // Written before InitializeComponent, so the entry appears even if building the XAML
        // throws.
        AppLog.Write(LogTag, $"ctor: selected={state.SelectedDevice?.IpPort ?? "null"} mfg=\"{state.SelectedDevice?.Manufacturer}\" model=\"{state.SelectedDevice?.Model}\"");
        InitializeComponent();
        _state = state;
        _next = next;
        _back = back;

        DeviceLabel.Text = _state.SelectedDevice is null
            ? "(no device selected)"
            : $"Configuring: {_state.SelectedDevice.DisplayLabel}  (room {_state.RoomNumber})";
        CastUrlBox.Text = _state.CastServerUrl;

        // Brand defaults to Skyworth in ProvisionerState. Show the current
        // choice and let the tech change it only if detection got it wrong.
        SkyworthRadio.IsChecked = _state.Brand == TvBrand.Skyworth;
        TclRadio.IsChecked = _state.Brand == TvBrand.Tcl;

        // Only override the brand when the manufacturer string explicitly
        // identifies it; an unknown or empty manufacturer keeps _state.Brand.
        var mfg = _state.SelectedDevice?.Manufacturer ?? "";
        // TCL is tested first, so a manufacturer string holding both names resolves to TCL.
        if (mfg.Contains("TCL", StringComparison.OrdinalIgnoreCase))
            TclRadio.IsChecked = true;
        else if (mfg.Contains("Skyworth", StringComparison.OrdinalIgnoreCase))
            SkyworthRadio.IsChecked = true;

        UpdateNextEnabled();
    }

    private void Brand_Changed(object sender, RoutedEventArgs e)
    {
        // _state is still null while InitializeComponent runs, before the constructor assigns it.
        if (_state is null) return;
        if (sender is RadioButton rb && rb.IsChecked == true)
            _state.Brand = (rb == TclRadio) ? TvBrand.Tcl : TvBrand.Skyworth;
    }

    private void CastUrlBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Writes on every keystroke, so the state always holds the trimmed text even if the tech
        // goes back without pressing Next.
        _state.CastServerUrl = CastUrlBox.Text.Trim();
    }

    private void UpdateNextEnabled()
    {
        // Customer URL is optional at the Configure step, so the tech can
        // leave the URL field blank and still go on.
        Layout.NextEnabled = true;
    }

    private void Layout_Next(object sender, RoutedEventArgs e) => _next();
    private void Layout_Back(object sender, RoutedEventArgs e) => _back();
}
