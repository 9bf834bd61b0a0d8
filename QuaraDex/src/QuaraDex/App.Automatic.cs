using QuaraDex.Properties;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using System.Windows.Threading;

namespace QuaraDex
{
    /// <summary>
    /// Represents the main entry point for this Application.
    /// </summary>
    public class App : Application
    {
        #region Fields

        /// <summary>
        /// The main MainWindow associated with this Application.
        /// </summary>
        public MainWindow Window { get; private set; }

        public static App Get { get; private set; }

        /// <summary>
        /// Gets whether or not the patcher is disabled from updating itself.
        /// </summary>
        public bool DisablePatcherUpdates { get; private set; }

        #endregion Fields

        #region Constructors

        public App()
        {
            // Get is set here, before Run raises Startup, so it is available during start-up.
            Get = this;
        }

        #endregion Constructors

        #region Private Methods

        /// <summary>
        /// This method is the startup event of the Application. This is the first entry point.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">The arguments associated with the event.</param>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Resources are merged before the window is built, so its markup can resolve the
            // shared styles when it loads.
            Patcher.ConfigureResourceDictionary();

            MainWindow main = new MainWindow();
            Window = main;
            Melnoro.EmbeddedAssemblies.SingleInstance.ActivateFirstInstance.RegisterHandler(Window);

            main.Show();
        }

        /// <summary>
        /// Notifies the shared environment object when this Application exits.
        /// </summary>
        /// <param name="e">The arguments associated with the event.</param>
        protected override void OnExit(ExitEventArgs e)
        {
            // Exit handlers raised by the base run before the update engine is notified.
            base.OnExit(e);
            Patcher.OnExit();
        }

        #endregion Private Methods

        #region Auto Generated Methods

        [System.Diagnostics.DebuggerNonUserCodeAttribute, GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            Startup += new System.Windows.StartupEventHandler(Application_Startup);
        }

        [System.Diagnostics.DebuggerNonUserCodeAttribute, GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [System.STAThreadAttribute]
        public static void Main()
        {
            App app = new App();
            // Startup is wired here, before Run raises it; without this call no window opens.
            app.InitializeComponent();
            app.Run();
        }

        #endregion Auto Generated Methods
    }
}
