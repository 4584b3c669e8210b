namespace Gatekeeper.Desktop
{
    public partial class App : Microsoft.UI.Xaml.Application
    {
        /// <summary>
        /// Null until OnLaunched runs; set once there.
        /// </summary>
        public static Microsoft.UI.Xaml.Window? MainWindow { get; private set; }

        /// <summary>Initializes the singleton application object.</summary>
        public App()
        {
            this.InitializeComponent();
        }

        /// <summary>Invoked when the application is launched.</summary>
        /// <param name="args">Details about the launch request and process.</param>
        protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            // Kept in a static so other code can reach the window.
            MainWindow = new MainWindow();
            MainWindow.Activate();
        }
    }
}
