/*
 * A text box with a floating placeholder label, built from a DevExpress editor (InputBox) and a
 * text block (PlaceHolderBlock). Text and the editor's text are kept in sync in both directions:
 * OnTextChanged copies the property into the editor, and OnUiTextChanged copies edits back into
 * the property, which binds two-way by default. The label sits low and large while the box is
 * empty and unfocused, and moves to the top in a smaller font otherwise. Mask switches the editor
 * between free text and regular-expression masking.
 */
namespace Ralnelix.Hub.Bootstrap.UI.View
{
    using System.Windows;
    using System.Windows.Input;
    using DevExpress.Xpf.Editors;
    using DevExpress.Xpf.Editors.Validation;

    public partial class WaterMarkTextBox
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(WaterMarkTextBox), new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTextChanged));
        /// <summary>
        /// Change callbacks run only when a value is set, not for a default, so the "N/A" defaults
        /// never reach PlaceHolderBlock or the editor's mask.
        /// </summary>
        public static readonly DependencyProperty PlaceHolderTextProperty = DependencyProperty.Register("PlaceHolderText", typeof(string), typeof(WaterMarkTextBox), new FrameworkPropertyMetadata("N/A", OnPlaceHolderTextChanged));
        public static readonly DependencyProperty MaskProperty = DependencyProperty.Register("Mask", typeof(string), typeof(WaterMarkTextBox), new FrameworkPropertyMetadata("N/A", OnMaskChanged));

        public WaterMarkTextBox()
        {
            InitializeComponent();
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public string PlaceHolderText
        {
            get { return (string)GetValue(PlaceHolderTextProperty); }
            set { SetValue(PlaceHolderTextProperty, value); }
        }

        public string Mask
        {
            get { return (string)GetValue(MaskProperty); }
            set { SetValue(MaskProperty, value); }
        }

        /// <summary>
        /// If the editor's change event fires, OnUiTextChanged writes the same string back to Text,
        /// and WPF raises no second callback for an equal value, so the sync does not loop.
        /// </summary>
        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((WaterMarkTextBox)d).InputBox.Text = (string)e.NewValue;
            ((WaterMarkTextBox)d).ValidateVisibility();
        }

        private static void OnPlaceHolderTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((WaterMarkTextBox)d).PlaceHolderBlock.Text = (string)e.NewValue;
        }

        private static void OnMaskChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var newMask = (string)e.NewValue;
            var ui = ((WaterMarkTextBox)d).InputBox;

            // A null, empty or whitespace mask turns masking off and lets the user leave with any
            // value; otherwise the string is used as a regular expression and the editor keeps
            // focus until the input matches it.
            if (string.IsNullOrWhiteSpace(newMask))
            {
                ui.MaskType = MaskType.None;
                ui.Mask = string.Empty;
                ui.InvalidValueBehavior = InvalidValueBehavior.AllowLeaveEditor;
            }
            else
            {
                ui.MaskType = MaskType.RegEx;
                ui.Mask = newMask;
                ui.InvalidValueBehavior = InvalidValueBehavior.WaitForValidValue;
            }
        }

        private void OnChangeDetected(object sender, RoutedEventArgs e)
        {
            ValidateVisibility();
        }

        private void OnUiTextChanged(object sender, EditValueChangedEventArgs e)
        {
            Text = InputBox.Text;
        }

        private void ValidateVisibility()
        {
            // Example: with Text empty and focus elsewhere, the label sits at the bottom at size
            // 16 with an I-beam cursor, acting as a hint; typing or focusing the editor moves it
            // to the top at size 12.
            if (string.IsNullOrEmpty(Text) && !InputBox.IsKeyboardFocusWithin)
            {
                PlaceHolderBlock.VerticalAlignment = VerticalAlignment.Bottom;
                PlaceHolderBlock.FontSize = 16.0;
                PlaceHolderBlock.Cursor = Cursors.IBeam;
                return;
            }

            PlaceHolderBlock.VerticalAlignment = VerticalAlignment.Top;
            PlaceHolderBlock.FontSize = 12.0;
            PlaceHolderBlock.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Clicking the label passes focus to InputBox, so the label does not block typing.
        /// </summary>
        private void PlaceHolderBlock_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            InputBox.Focus();
        }
    }
}
