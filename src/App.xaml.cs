using Microsoft.Live;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Diagnostics;
using System.Resources;
using System.Windows;
using System.Windows.Navigation;

namespace CloudNotes
{
    public partial class App : Application
    {
        /// <summary>
        /// Created on first read of LiveViewModel, so every page shares one instance.
        /// </summary>
        private static LiveServicesViewModel _LiveViewModel = null;
        private static LiveConnectSession session;
        private static MainViewModel viewModel;

        /// <summary>
        /// A static ViewModel used by the views to bind against.
        /// </summary>
        /// <returns>The LiveServicesViewModel object.</returns>
        public static LiveServicesViewModel LiveViewModel
        {
            get
            {
                // Delay creation of the view model until necessary
                if (_LiveViewModel == null)
                    _LiveViewModel = new LiveServicesViewModel();

                return _LiveViewModel;
            }
        }

        /// <summary>
        /// Provides easy access to the root frame of the Phone Application.
        /// </summary>
        /// <returns>The root frame of the Phone Application.</returns>
        public PhoneApplicationFrame RootFrame { get; private set; }


        /// <summary>
        /// LiveServicesViewModel builds each client from this session, and LoadData does nothing
        /// while it is null.
        /// </summary>
        public static LiveConnectSession Session
        {
            get { return session; }
            set { session = value; }
        }

        public static MainViewModel ViewModel
        {
            get
            {
                return viewModel;
            }
        }

        /// <summary>
        /// Constructor for the Application object.
        /// </summary>
        public App()
        {
            // Global handler for uncaught exceptions. 
            UnhandledException += Application_UnhandledException;

            // Standard Silverlight initialization
            InitializeComponent();

            // Phone-specific initialization
            InitializePhoneApplication();

            //start sqlce connection
            string conn = "Data Source=isostore:/db.sdf";

            // Connect to the database and instantiate data context.
            using (dbDataContext db = new dbDataContext(conn))
            {

                // Create the database if it does not exist.
                if (db.DatabaseExists() == false)
                {
                    // Builds the tables from the data context's mappings on first run; the store
                    // is the file named by the connection string.
                    db.CreateDatabase();
                    db.SubmitChanges();
                }
            }

            // Create the viewmodel to the used by views throughout the application.
            viewModel = new MainViewModel(conn);
            // The main view model reads its collections right away, so the database must exist by
            // this point.
            viewModel.LoadCollectionsFromDatabase();
            // Show graphs profiling information while debugging.
            if (Debugger.IsAttached)
            {
                // Display the current frame rate counters.
                Application.Current.Host.Settings.EnableFrameRateCounter = true;

                // Prevent the screen from turning off while under the debugger by disabling
                // the application's idle detection.
                // Caution:- Use this under debug mode only. Application that disables user idle detection will continue to run
                // and consume battery power when the user is not using the phone.
                PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
            }

        }

        // Code to execute when the application is launching (eg, from Start)
        // This code will not execute when the application is reactivated
        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
        }

        // Code to execute when the application is activated (brought to foreground)
        // This code will not execute when the application is first launched
        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
            // Ensure that application state is restored appropriately
            if (!ViewModel.IsDataLoaded)
            {
                ViewModel.LoadData();
            }
            // Live data loads here only when a session already exists; otherwise LoadData returns
            // early and IsDataLoaded stays false, so the next activation tries again.
            if (!LiveViewModel.IsDataLoaded)
            {
                LiveViewModel.LoadData();
            }
        }

        // Code to execute when the application is deactivated (sent to background)
        // This code will not execute when the application is closing
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
        }

        // Code to execute when the application is closing (eg, user hit Back)
        // This code will not execute when the application is deactivated
        private void Application_Closing(object sender, ClosingEventArgs e)
        {
        }

        // Code to execute if a navigation fails
        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                // A navigation has failed; break into the debugger
                Debugger.Break();
            }
        }

        // Code to execute on Unhandled Exceptions
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                // An unhandled exception has occurred; break into the debugger
                Debugger.Break();
            }
        }

        #region Phone application initialization

        // Avoid double-initialization
        private bool phoneApplicationInitialized = false;
        // Do not add any additional code to this method
        private void InitializePhoneApplication()
        {
            if (phoneApplicationInitialized)
                return;

            // Create the frame but don't set it as RootVisual yet; this allows the splash
            // screen to remain active until the application is ready to render.
            RootFrame = new PhoneApplicationFrame();
            // The frame becomes the root visual only after the first navigation, which keeps the
            // splash screen up until then.
            RootFrame.Navigated += CompleteInitializePhoneApplication;

            // Handle navigation failures
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;

            // Ensure we don't initialize again
            phoneApplicationInitialized = true;
        }

        // Do not add any additional code to this method
        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            // Set the root visual to allow the application to render
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            // Remove this handler since it is no longer needed
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }

        #endregion
    }
}
