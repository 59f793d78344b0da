/*
 * Code-behind for the device status page that passes PPM slider and text-box changes on to the
 * view model's commands.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using HandyControl.Data;
using Link.ViewModel;

namespace Link.Views
{
    public partial class PageDeviceStatus : UserControl
    {
        public PageDeviceStatus()
        {
            InitializeComponent();
        }

        private void OnSliderPPMChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            (DataContext as MainViewModel)?.SliderFocPPM.Command.Execute(e);
        }

        private void OnPPMInputChanged(object sender, TextChangedEventArgs e)
        {
            // Text that does not parse as a current-culture number is skipped, so partial input
            // such as "-" sends nothing.
            if (DataContext is MainViewModel vm && double.TryParse(((TextBox)sender).Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double ppm))
            {
                vm.TxtFocPPMInput.Command.Execute(new FunctionEventArgs<double>(ppm));
            }
        }
    }
}
