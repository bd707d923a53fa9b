/*
 * Stand-in for DevExpress WPF 13.2 editors (DevExpress.Xpf.Editors), which no registry here serves:
 * the members the program calls, plainly, on standard WPF controls.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DevExpress.Utils.Localization;

namespace DevExpress.Xpf.Editors
{
    public enum EditorStringId { DateEditFind, OutOfRangeValueException, InvalidValueException }

    public class EditorLocalizer : XtraLocalizer<EditorStringId>
    {
    }

    /// <summary>
    /// A text box whose text filters the grid of the TableView it is given to.
    /// </summary>
    public class SearchControl : TextBox
    {
        public string SearchText
        {
            get { return Text; }
        }
    }

    public class EditValueChangedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// A check box whose state is EditValue: true, false, or null when three-state.
    /// </summary>
    public class CheckEdit : CheckBox
    {
        public static readonly DependencyProperty EditValueProperty = DependencyProperty.Register("EditValue", typeof(object), typeof(CheckEdit),
            new FrameworkPropertyMetadata(false, (d, e) => ((CheckEdit)d).EditValueChanged?.Invoke(d, new EditValueChangedEventArgs())));

        public CheckEdit()
        {
            SetBinding(IsCheckedProperty, new Binding("EditValue") { Source = this, Mode = BindingMode.TwoWay });
        }

        public event EventHandler<EditValueChangedEventArgs> EditValueChanged;

        public object EditValue
        {
            get { return GetValue(EditValueProperty); }
            set { SetValue(EditValueProperty, value); }
        }
    }

    public class DateEdit : DatePicker
    {
        public object EditValue
        {
            get { return SelectedDate; }
            set { SelectedDate = (DateTime?)value; }
        }
    }
}
