/*
 * Code-behind for the main window: it creates MainViewModel with a reference to the window and
 * forwards page selection, closing and notification clicks to the view model.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using HandyControl.Data;
using Link.ViewModel;

namespace Link
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel viewModel;

        public MainWindow()
        {
            InitializeComponent();
            viewModel = new MainViewModel(this);
            DataContext = viewModel;
        }

        private void OnPageSelected(object sender, SelectionChangedEventArgs e)
        {
            // Only the first newly selected item is forwarded, wrapped in FunctionEventArgs to
            // match the navigate command's parameter.
            if (e.AddedItems.Count > 0)
            {
                viewModel.BtnNavigate.Command.Execute(new FunctionEventArgs<object>(e.AddedItems[0]));
            }
        }

        /// <summary>
        /// Does not set e.Cancel, so closing always proceeds after the view model's cleanup.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            viewModel.MainWindowClosing();
        }

        private void OnNotificationClick(object sender, RoutedEventArgs e)
        {
            viewModel.Notification.Visibility = Visibility.Collapsed;
        }
    }
}
