using System;
using System.Windows;
using System.Windows.Controls;

namespace HotelTvProvisioner.Steps;

public partial class DoneStep : System.Windows.Controls.UserControl
{
    private readonly System.Action _restart;
    private readonly System.Action _close;

    /// <summary>
    /// The state parameter is accepted but not used by this step.
    /// </summary>
    public DoneStep(ProvisionerState state, System.Action restart, System.Action close)
    {
        InitializeComponent();
        _restart = restart;
        _close = close;
    }

    /// <summary>
    /// The layout's Next button starts another TV; closing the app is a separate button.
    /// </summary>
    private void Layout_Next(object sender, RoutedEventArgs e)
    {
        _restart();
    }

    /// <summary>
    /// "Close app" — the in-app exit, so staff only need the mouse (no keyboard Alt-F4 / taskbar X).
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        _close();
    }
}
