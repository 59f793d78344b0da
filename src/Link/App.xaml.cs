using System.Windows;

namespace Link
{
    public partial class App : Application
    {
    }
}
