/*
 * Starts the app with the shell as its main page once its resources load.
 */
namespace SolteDex
{
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();

            MainPage = new AppShell();
        }
    }
}
