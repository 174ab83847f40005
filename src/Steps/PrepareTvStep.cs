/*
 * Wizard step with no logic of its own; its Next and Back handlers only invoke the callbacks the
 * caller passes in.
 */
using System.Windows;
using System.Windows.Controls;
using HotelTvProvisioner.Adb;

namespace HotelTvProvisioner.Steps;

public partial class PrepareTvStep : UserControl
{
    private readonly Action _next;
    private readonly Action _back;

    /// <summary>
    /// Callbacks are stored unchecked, so a null one fails only when its button is clicked.
    /// </summary>
    public PrepareTvStep(Action next, Action back)
    {
        InitializeComponent();
        _next = next;
        _back = back;
    }

    private void Layout_Next(object sender, RoutedEventArgs e) => _next();
    private void Layout_Back(object sender, RoutedEventArgs e) => _back();
}
