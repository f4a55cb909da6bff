/*
 * Hosts the Back, Next and Cancel buttons of a wizard page and exposes their visibility, commands
 * and captions as dependency properties that pages can bind. Each property carries a static change
 * callback that copies the new value straight onto the matching named button from the XAML. The
 * Cancel properties drive the button named CloseButton. WPF only runs these callbacks when a value
 * actually changes, so the defaults registered here are not pushed to the buttons; the XAML must
 * already match them.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Ralnelix.Hub.Bootstrap.UI.View
{
    /// <summary>
    /// Interaction logic for WizardNavigationControl.xaml
    /// </summary>
    [SuppressMessage("Microsoft.Usage", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
    public partial class WizardNavigationControl : UserControl
    {
        /// <summary>
        /// Defaults to true, and binds two-way by default, so a bound source receives values set on
        /// the control. When it changes, OnNextButtonVisibilityChanged shows or collapses
        /// NextButton.
        /// </summary>
        public static readonly DependencyProperty ShowNextButtonProperty = DependencyProperty.Register(
            nameof(ShowNextButton),
            typeof(bool),
            typeof(WizardNavigationControl),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnNextButtonVisibilityChanged));

        /// <summary>
        /// Drives the visibility of CloseButton, not a button named after Cancel, through
        /// OnCancelButtonVisibilityChanged.
        /// </summary>
        public static readonly DependencyProperty ShowCancelButtonProperty = DependencyProperty.Register(
            nameof(ShowCancelButton),
            typeof(bool),
            typeof(WizardNavigationControl),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnCancelButtonVisibilityChanged));

        /// <summary>
        /// Same pattern as the Next and Cancel visibility properties, applied to BackButton.
        /// </summary>
        public static readonly DependencyProperty ShowBackButtonProperty = DependencyProperty.Register(
            nameof(ShowBackButton),
            typeof(bool),
            typeof(WizardNavigationControl),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnBackButtonVisibilityChanged));

        /// <summary>
        /// Defaults to null, so BackButton.Command is left as the XAML sets it until a command is
        /// first assigned.
        /// </summary>
        public static readonly DependencyProperty BackButtonCommandProperty = DependencyProperty.Register(
            nameof(BackButtonCommand),
            typeof(ICommand),
            typeof(WizardNavigationControl),
            new FrameworkPropertyMetadata(null, OnBackCommandChanged));

        public static readonly DependencyProperty NextButtonCommandProperty = DependencyProperty.Register(
            nameof(NextButtonCommand),
            typeof(ICommand),
            typeof(WizardNavigationControl),
            new FrameworkPropertyMetadata(null, OnNextCommandChanged));

        /// <summary>
        /// Assigning a command here sets CloseButton.Command through OnCloseCommandChanged.
        /// </summary>
        public static readonly DependencyProperty CancelButtonCommandProperty = DependencyProperty.Register(
            nameof(CancelButtonCommand),
            typeof(ICommand),
            typeof(WizardNavigationControl),
            new FrameworkPropertyMetadata(null, OnCloseCommandChanged));

        /// <summary>
        /// The default "Next" is not copied to the button by the callback, so the button's XAML
        /// content supplies the caption until this property first changes. The Back button has no
        /// matching text property.
        /// </summary>
        public static readonly DependencyProperty NextButtonTextProperty = DependencyProperty.Register(
            nameof(NextButtonText),
            typeof(string),
            typeof(WizardNavigationControl),
            new FrameworkPropertyMetadata("Next", OnNextButtonTextChanged));

        /// <summary>
        /// Sets the caption of CloseButton; the same rule about the default applies as for
        /// NextButtonText.
        /// </summary>
        public static readonly DependencyProperty CancelButtonTextProperty = DependencyProperty.Register(
            nameof(CancelButtonText),
            typeof(string),
            typeof(WizardNavigationControl),
            new FrameworkPropertyMetadata("Cancel", OnCancelButtonTextChanged));

        public WizardNavigationControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Property wrappers only call GetValue and SetValue, so bindings and styles that set the
        /// dependency property directly still reach the buttons through the callbacks.
        /// </summary>
        public string NextButtonText
        {
            get => (string)GetValue(NextButtonTextProperty);
            set => SetValue(NextButtonTextProperty, value);
        }

        public string CancelButtonText
        {
            get => (string)GetValue(CancelButtonTextProperty);
            set => SetValue(CancelButtonTextProperty, value);
        }

        public ICommand BackButtonCommand
        {
            get => (ICommand)GetValue(BackButtonCommandProperty);
            set => SetValue(BackButtonCommandProperty, value);
        }

        public bool ShowBackButton
        {
            get => (bool)GetValue(ShowBackButtonProperty);
            set => SetValue(ShowBackButtonProperty, value);
        }

        /// <summary>
        /// Gets or sets when true shows the next button; when false hides it.
        /// </summary>
        public bool ShowNextButton
        {
            get => (bool)GetValue(ShowNextButtonProperty);
            set => SetValue(ShowNextButtonProperty, value);
        }

        /// <summary>
        /// Gets or sets the command to execute when the next button is clicked.
        /// </summary>
        public ICommand NextButtonCommand
        {
            get => (ICommand)GetValue(NextButtonCommandProperty);
            set => SetValue(NextButtonCommandProperty, value);
        }

        /// <summary>
        /// Gets or sets when true shows the button; when false hides it.
        /// </summary>
        public bool ShowCancelButton
        {
            get => (bool)GetValue(ShowCancelButtonProperty);
            set => SetValue(ShowCancelButtonProperty, value);
        }

        /// <summary>
        /// Gets or sets the command to execute when the close button is clicked.
        /// </summary>
        public ICommand CancelButtonCommand
        {
            get => (ICommand)GetValue(CancelButtonCommandProperty);
            set => SetValue(CancelButtonCommandProperty, value);
        }

        /// <summary>
        /// Collapsed rather than Hidden, so a hidden button gives up its layout space and the
        /// remaining buttons close the gap.
        /// </summary>
        private static void OnBackButtonVisibilityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                ((WizardNavigationControl)d).BackButton.Visibility = Visibility.Visible;
            }
            else
            {
                ((WizardNavigationControl)d).BackButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The new value is unboxed as bool; the property is registered with typeof(bool), so WPF
        /// rejects other types before this runs.
        /// </summary>
        private static void OnNextButtonVisibilityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                ((WizardNavigationControl)d).NextButton.Visibility = Visibility.Visible;
            }
            else
            {
                ((WizardNavigationControl)d).NextButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Toggles CloseButton, because the Cancel properties are wired to that element.
        /// </summary>
        private static void OnCancelButtonVisibilityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                ((WizardNavigationControl)d).CloseButton.Visibility = Visibility.Visible;
            }
            else
            {
                ((WizardNavigationControl)d).CloseButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// A null new value clears the button's command, which leaves the button with no command
        /// bound.
        /// </summary>
        private static void OnBackCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((WizardNavigationControl)d).BackButton.Command = (ICommand)e.NewValue;
        }

        private static void OnNextCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((WizardNavigationControl)d).NextButton.Command = (ICommand)e.NewValue;
        }

        /// <summary>
        /// Wired to CancelButtonCommandProperty; the method name follows the CloseButton element it
        /// updates.
        /// </summary>
        private static void OnCloseCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((WizardNavigationControl)d).CloseButton.Command = (ICommand)e.NewValue;
        }

        private static void OnNextButtonTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((WizardNavigationControl)d).NextButton.Content = (string)e.NewValue;
        }

        /// <summary>
        /// Replaces CloseButton's content with the plain string, so any richer content defined in
        /// XAML is lost after the first change.
        /// </summary>
        private static void OnCancelButtonTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((WizardNavigationControl)d).CloseButton.Content = (string)e.NewValue;
        }
    }
}
