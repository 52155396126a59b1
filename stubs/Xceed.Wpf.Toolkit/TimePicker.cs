// Stand-in for the Xceed WPF toolkit (xctk) TimePicker, which no package registry here serves.
// It keeps what PridaTix's BackupSet page uses: a box for a time of day whose Value is a DateTime?.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class TimePicker : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(DateTime?), typeof(TimePicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((TimePicker)d).ShowValue()));

        public DateTime? Value
        {
            get { return (DateTime?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        private void ShowValue()
        {
            string shown = Value.HasValue ? Value.Value.ToString("HH:mm") : string.Empty;
            DateTime typed;
            bool same = DateTime.TryParse(Text, out typed) ? typed.ToString("HH:mm") == shown : Text == shown;
            if (!same) Text = shown;
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            DateTime typed;
            if (DateTime.TryParse(Text, out typed)) Value = DateTime.Today.Add(typed.TimeOfDay);
            else if (Text.Length == 0) Value = null;
        }
    }
}
