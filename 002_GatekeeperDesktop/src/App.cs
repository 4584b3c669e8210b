namespace Gatekeeper.Desktop
{
    public partial class App : Microsoft.UI.Xaml.Application
    {
        /// <summary>
        /// Null until OnLaunched runs; set once there.
        /// </summary>
        public static Microsoft.UI.Xaml.Window? MainWindow { get; private set; }

        /// Initializes the singleton application object.
        public App()
        {
            this.InitializeComponent();
        }

        /// Invoked when the application is launched.
        /// Details about the launch request and process.
        protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            // Kept in a static so other code can reach the window.
            MainWindow = new MainWindow();
            MainWindow.Activate();
        }
    }
}
