/*
 * Code-behind for the about page that only loads its markup.
 */
using System.Windows.Controls;

namespace Link.Views
{
    public partial class PageAbout : UserControl
    {
        public PageAbout()
        {
            InitializeComponent();
        }
    }
}
