// Stand-in for XLabs.Forms.Controls.CheckBox: a view holding a bindable Checked state.
using Xamarin.Forms;

namespace XLabs.Forms.Controls
{
    public class CheckBox : View
    {
        public static readonly BindableProperty CheckedProperty = BindableProperty.Create(nameof(Checked), typeof(bool), typeof(CheckBox), false, BindingMode.TwoWay);
        public bool Checked { get => (bool)GetValue(CheckedProperty); set => SetValue(CheckedProperty, value); }
    }
}
