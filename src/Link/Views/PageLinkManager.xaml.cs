/*
 * Code-behind for the link manager page that hands link and firmware list selections to the view
 * model.
 */
using System.Windows.Controls;
using Link.ViewModel;

namespace Link.Views
{
    public partial class PageLinkManager : UserControl
    {
        public PageLinkManager()
        {
            InitializeComponent();
        }

        private void OnLinkSelected(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is MainViewModel vm && e.AddedItems.Count > 0)
            {
                // Only the first newly selected item is used, and it is stored before the command
                // runs with a null argument.
                vm.LinkDeviceSelected.Object = e.AddedItems[0];
                vm.LinkDeviceSelected.Command.Execute(null);
            }
        }

        private void OnFirmwareSelected(object sender, SelectionChangedEventArgs e)
        {
            (DataContext as MainViewModel)?.ChkLinkFirmwareList.Command.Execute(e);
        }
    }
}
