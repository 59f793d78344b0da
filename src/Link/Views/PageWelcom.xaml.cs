/*
 * Code-behind for the welcome page; construction only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Link.Views
{
    public partial class PageWelcom : UserControl
    {
        public PageWelcom()
        {
            InitializeComponent();
        }
    }
}
