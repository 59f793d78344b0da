using System.Windows.Controls;

namespace Link.Views
{
    public partial class PageLinkManager : UserControl
    {
        public PageLinkManager()
        {
            InitializeComponent();
        }
    }
}
