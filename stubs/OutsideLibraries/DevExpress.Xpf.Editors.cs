// Stand-in for the DevExpress WPF editors (DevExpress.Xpf.Editors), which no package registry
// serves: a TextBox with the members that WaterMarkTextBox uses.
using System;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using DevExpress.Xpf.Editors.Validation;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/editors", "DevExpress.Xpf.Editors")]

namespace DevExpress.Xpf.Editors
{
    public enum MaskType
    {
        None,
        RegEx
    }

    public class EditValueChangedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Raises EditValueChanged when the text changes. With a RegEx mask and WaitForValidValue,
    /// focus stays in the editor until the whole text matches the mask.
    /// </summary>
    public class TextEdit : TextBox
    {
        public string Mask { get; set; }

        public MaskType MaskType { get; set; }

        public InvalidValueBehavior InvalidValueBehavior { get; set; }

        public event EventHandler<EditValueChangedEventArgs> EditValueChanged;

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            EditValueChanged?.Invoke(this, new EditValueChangedEventArgs());
        }

        protected override void OnPreviewLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnPreviewLostKeyboardFocus(e);
            if (MaskType == MaskType.RegEx && InvalidValueBehavior == InvalidValueBehavior.WaitForValidValue &&
                !Regex.IsMatch(Text ?? string.Empty, "^(?:" + Mask + ")$"))
            {
                e.Handled = true;
            }
        }
    }
}

namespace DevExpress.Xpf.Editors.Validation
{
    public enum InvalidValueBehavior
    {
        AllowLeaveEditor,
        WaitForValidValue
    }
}
