/*
 * Code-behind for the tools page; construction only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Link.Views
{
    public partial class PageTools : UserControl
    {
        public PageTools()
        {
            InitializeComponent();
        }
    }
}
