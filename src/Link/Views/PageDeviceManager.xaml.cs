/*
 * Code-behind for the device manager page; construction only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Link.Views
{
    public partial class PageDeviceManager : UserControl
    {
        public PageDeviceManager()
        {
            InitializeComponent();
        }
    }
}
