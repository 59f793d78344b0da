/*
 * Code-behind for the logger page; construction only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Link.Views
{
    public partial class PageLogger : UserControl
    {
        public PageLogger()
        {
            InitializeComponent();
        }
    }
}
