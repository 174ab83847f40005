/*
 * First wizard page with no back button; its Next button just invokes the callback supplied by the
 * wizard.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace HotelTvProvisioner.Steps;

public partial class WelcomeStep : UserControl
{
    private readonly Action _next;
    public WelcomeStep(Action next)
    {
        InitializeComponent();
        _next = next;
        Layout.BackVisible = Visibility.Collapsed;
    }
    private void Layout_Next(object sender, RoutedEventArgs e) => _next();
}
