/*
 * Shell page that builds its navigation from XAML when it is constructed.
 */
namespace SolteDex
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            InitializeComponent();
        }
    }
}
