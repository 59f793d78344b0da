/*
 * Window over the shared MainViewModel that tells the view model it is open when built and closing
 * when its Closing event fires. It passes DebugPlot selection changes to the
 * FactoryMonitorSelected command with the raw event arguments.
 */
using Link.ViewModel;
using System;
using System.ComponentModel;
using System.Timers;
using System.Windows;
using System.Windows.Controls;

namespace EscLink.Views
{
    /// <summary>
    /// EscDebugger.xaml 的交互逻辑
    /// </summary>
    public partial class EscDebugger : Window
    {
        private MainViewModel mainViewModel;

        public EscDebugger(MainViewModel vm)
        {
            InitializeComponent();
            mainViewModel = vm;
            DataContext = mainViewModel;
            mainViewModel.IsEscDebuggerWindowClosing(false);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (mainViewModel != null)
                mainViewModel.IsEscDebuggerWindowClosing(true);
        }
        private void DebugPlot_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            mainViewModel?.FactoryMonitorSelected.Command.Execute(e);
        }

        private void DebugPlotUpdate()
        {
            // BeginInvoke queues the refresh on DebugPlot's own dispatcher and returns at once, so
            // this can be called from a non-UI thread.
            DebugPlot.Dispatcher.BeginInvoke(new Action(() => DebugPlot.Items.Refresh()));
        }
    }
}
