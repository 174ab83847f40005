/*
 * A lookless content control that gives each wizard step a common frame. Title, subtitle, Next
 * label, Next-enabled flag and Back visibility are dependency properties, so they can be set or
 * bound from XAML. The static constructor together with the ThemeInfo attribute makes WPF take the
 * default style from Themes/Generic.xaml. OnApplyTemplate finds buttons named PART_BackButton and
 * PART_NextButton and turns their clicks into bubbling Back and Next routed events raised from the
 * layout. Hosts such as WifiStep handle those events.
 */
using System.Windows;
using System.Windows.Controls;

// Generic.xaml in Themes/ holds WizardLayout's default style and template.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace HotelTvProvisioner;

public class WizardLayout : ContentControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(WizardLayout), new PropertyMetadata(""));
    public static readonly DependencyProperty SubtitleProperty =
        DependencyProperty.Register(nameof(Subtitle), typeof(string), typeof(WizardLayout), new PropertyMetadata(""));
    public static readonly DependencyProperty NextLabelProperty =
        DependencyProperty.Register(nameof(NextLabel), typeof(string), typeof(WizardLayout), new PropertyMetadata("Next"));
    /// <summary>
    /// Defaults to true, so a step that never sets NextEnabled has Next enabled.
    /// </summary>
    public static readonly DependencyProperty NextEnabledProperty =
        DependencyProperty.Register(nameof(NextEnabled), typeof(bool), typeof(WizardLayout), new PropertyMetadata(true));
    /// <summary>
    /// A Visibility value rather than a bool, so a step can hide or collapse Back directly.
    /// </summary>
    public static readonly DependencyProperty BackVisibleProperty =
        DependencyProperty.Register(nameof(BackVisible), typeof(Visibility), typeof(WizardLayout), new PropertyMetadata(Visibility.Visible));

    // Routed events bubble up from the template's Back / Next buttons.
    public static readonly RoutedEvent BackEvent =
        EventManager.RegisterRoutedEvent(nameof(Back), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WizardLayout));
    public static readonly RoutedEvent NextEvent =
        EventManager.RegisterRoutedEvent(nameof(Next), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WizardLayout));

    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string Subtitle { get => (string)GetValue(SubtitleProperty); set => SetValue(SubtitleProperty, value); }
    public string NextLabel { get => (string)GetValue(NextLabelProperty); set => SetValue(NextLabelProperty, value); }
    public bool NextEnabled { get => (bool)GetValue(NextEnabledProperty); set => SetValue(NextEnabledProperty, value); }
    public Visibility BackVisible { get => (Visibility)GetValue(BackVisibleProperty); set => SetValue(BackVisibleProperty, value); }

    public event RoutedEventHandler Back { add { AddHandler(BackEvent, value); } remove { RemoveHandler(BackEvent, value); } }
    public event RoutedEventHandler Next { add { AddHandler(NextEvent, value); } remove { RemoveHandler(NextEvent, value); } }

    static WizardLayout()
    {
        // Without this override the control would fall back to ContentControl's style, and the
        // template holding the PART buttons would never be applied.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(WizardLayout), new FrameworkPropertyMetadata(typeof(WizardLayout)));
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Both parts are optional: if a named part is missing or is not a Button, the matching
        // routed event is simply never raised.
        if (GetTemplateChild("PART_BackButton") is Button back)
        {
            back.Click -= OnBackClick; // avoid double-attach
            back.Click += OnBackClick;
        }
        if (GetTemplateChild("PART_NextButton") is Button next)
        {
            next.Click -= OnNextClick;
            next.Click += OnNextClick;
        }
    }

    /// <summary>
    /// The new event's Source is the layout itself, not the button inside the template.
    /// </summary>
    private void OnBackClick(object sender, RoutedEventArgs e) =>
        RaiseEvent(new RoutedEventArgs(BackEvent, this));
    private void OnNextClick(object sender, RoutedEventArgs e) =>
        RaiseEvent(new RoutedEventArgs(NextEvent, this));
}
