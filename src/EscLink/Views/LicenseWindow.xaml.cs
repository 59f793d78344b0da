/*
 * Window over the shared MainViewModel that reports its lifetime to the view model:
 * IsLicenseWindowClosing(false) when constructed and (true) when closing starts.
 */
using Link.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace EscLink.Views
{
    /// <summary>
    /// LicenseWindow.xaml 的交互逻辑
    /// </summary>
    public partial class LicenseWindow : Window
    {
        private MainViewModel mainViewModel;

        public LicenseWindow(MainViewModel vm)
        {
            InitializeComponent();
            mainViewModel = vm;
            DataContext = mainViewModel;
            mainViewModel.IsLicenseWindowClosing(false);

        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Runs when closing begins, before the window is actually closed.
            if (mainViewModel != null)
                mainViewModel.IsLicenseWindowClosing(true);
        }
    }
}
