using System.Windows.Controls;

namespace Link.Views
{
    public partial class PageDeviceStatus : UserControl
    {
        public PageDeviceStatus()
        {
            InitializeComponent();
        }
    }
}
