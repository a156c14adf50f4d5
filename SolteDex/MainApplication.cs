/*
 * Android application class whose CreateMauiApp hands startup to MauiProgram.CreateMauiApp.
 */
using Android.App;
using Android.Runtime;

namespace SolteDex
{
    [Application]
    public class MainApplication : MauiApplication
    {
        public MainApplication(IntPtr handle, JniHandleOwnership ownership)
            : base(handle, ownership)
        {
        }

        protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
    }
}
