using System.Diagnostics;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using TeldeLor.Classes;
using Microsoft.Phone.Marketplace;
using System.Collections.ObjectModel;
using System.Reflection;
using com.mtiks.winmobile;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Data.PropertyGrid;
using Telerik.Windows.Controls.Primitives;
using Telerik.Windows.Controls.Slider;
using Telerik.Windows.Controls.TileView;
using Telerik.Windows.Data;
using Telerik.Windows.Input;
using Telerik.Windows.Primitives;
using Telerik.Windows.Shapes;
using Telerik.Windows.Controls.ListBox;
using Telerik.Windows.Controls.InteractionBehaviors;
namespace TeldeLor
{
    public partial class App : Application
    {
        /// <summary>
        /// Reports whether the app is running as a marketplace trial.
        /// </summary>
        LicenseInformation TrialInfo;

        /// <summary>
        /// Provides easy access to the root frame of the Phone Application.
        /// </summary>
        /// <returns>The root frame of the Phone Application.</returns>
        public PhoneApplicationFrame RootFrame { get; private set; }
        public ObservableCollection<BramevelFolders> MenuItems;

        public LocalyticsSession appSession;
        public RadRateApplicationReminder rateReminder;

        public bool ShowNewVersion;
        /// <summary>
        /// Constructor for the Application object.
        /// </summary>
        public App()
        {
            
            // Global handler for uncaught exceptions. 
            UnhandledException += Application_UnhandledException;

            // Lets plain TextBlocks show the tilt press effect too, not just the default tiltable
            // controls.
            TiltEffect.TiltableItems.Add(typeof(TextBlock));
            TrialInfo = new LicenseInformation();

            // Telerik diagnostics catch crashes and offer to email a report, with a screenshot, to
            // the address given.
            RadDiagnostics diag = new RadDiagnostics();
            diag.EmailTo = "support@mediafrontend.example";
            diag.IncludeScreenshot = true;
            diag.Init();

            // Show graphics profiling information while debugging.
            if (Debugger.IsAttached)
            {
                // Display the current frame rate counters.
                Application.Current.Host.Settings.EnableFrameRateCounter = true;
            }
            
            // InitializeComponent must run before InitializePhoneApplication, because the frame
            // setup reads the fade animations from this.Resources.
            InitializeComponent();

            InitializePhoneApplication();
        }

        // Code to execute when the application is launching (eg, from Start)
        // This code will not execute when the application is reactivated
        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
            {
                MenuItems = new ObservableCollection<BramevelFolders>();
                ApplicationUsageHelper.Init("1.7");

                rateReminder = new RadRateApplicationReminder();
                // The rate prompt appears every 20 app uses, and the user can choose never to see
                // it again.
                rateReminder.RecurrencePerUsageCount = 20;
                rateReminder.AllowUsersToSkipFurtherReminders= true;

                // A value of 2 marks an upgrade, which shows the new-version notice. A new install
                // (1) writes the version marker at once, so it is not taken for an upgrade later.
                if (Helpers.NewOrUpgrade == (int)Helpers.AmINeworUpgrade.Upgrade)
                {
                    ShowNewVersion = true;
                }
                else if (Helpers.NewOrUpgrade == (int)Helpers.AmINeworUpgrade.New)
                {
                    Helpers.DoneNewVersion();
                }

                mtiks.Instance.Start("YOUR_MTIKS_APP_KEY", Assembly.GetExecutingAssembly());
                appSession = new LocalyticsSession("YOUR_LOCALYTICS_APP_KEY");
                appSession.open();
                appSession.upload();
                DataStore.Recent = new ObservableCollection<RecentItem>();
                DataStore.SelectedServer = new Servers();
                
                // Phone resource that is Visible only under the light theme, which is used to
                // choose theme-specific assets.
                Visibility LightThemeVisibility = (Visibility)Application.Current.Resources["PhoneLightThemeVisibility"];
              
                if (LightThemeVisibility == Visibility.Visible)
                {
                    DataStore.IsLightTheme = true;                   
                }
                else
                {
                    DataStore.IsLightTheme = false;
                }
                if (TrialInfo.IsTrial())
                {
                    DataStore.IsTrialVersion = true;                   
                    // Trial users are capped at 10. The full version uses 10000000, which works as
                    // no limit.
                    DataStore.TrialAmount = 10;
                }
                else
                {
                    DataStore.IsTrialVersion = false;
                    DataStore.TrialAmount = 10000000;
                }
                // All three loads run after the Recent and SelectedServer collections above are
                // created fresh, so the loads fill empty objects.
                RecentItemActions.LoadServers();
                RecentItemActions.LoadRecent();
                RecentItemActions.LoadSettings();
            }
        }

        // Code to execute when the application is activated (brought to foreground)
        // This code will not execute when the application is first launched
        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
            // Activation after tombstoning does not run Launching, so this repeats that setup
            // apart from the one-time parts: MenuItems, the rate reminder and the version check.
            mtiks.Instance.Start("YOUR_MTIKS_APP_KEY", Assembly.GetExecutingAssembly());
            appSession = new LocalyticsSession("YOUR_LOCALYTICS_APP_KEY");
            appSession.open();
            appSession.upload();
            Visibility LightThemeVisibility = (Visibility)Application.Current.Resources["PhoneLightThemeVisibility"];

            if (LightThemeVisibility == Visibility.Visible)
            {
                DataStore.IsLightTheme = true;
            }
            else
            {
                DataStore.IsLightTheme = false;
            }
            if (TrialInfo.IsTrial())
            {
                DataStore.IsTrialVersion = true;
                DataStore.TrialAmount = 10;
            }
            else
            {
                DataStore.IsTrialVersion = false;
                DataStore.TrialAmount = 10000000;
            }
            // An instance kept in memory still holds its data, which the pages are bound to.
            if (!e.IsApplicationInstancePreserved)
            {
                DataStore.Recent = new ObservableCollection<RecentItem>();
                DataStore.SelectedServer = new Servers();
                RecentItemActions.LoadServers();
                RecentItemActions.LoadRecent();
                RecentItemActions.LoadSettings();
            }
        }

        // Code to execute when the application is deactivated (sent to background)
        // This code will not execute when the application is closing
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            // The data is saved on deactivation as well as on closing, because a deactivated app
            // may be ended without ever reaching Closing.
            mtiks.Instance.Stop();
            appSession.close();
            RecentItemActions.SaveServers();
            RecentItemActions.SaveRecentItems();
            RecentItemActions.SaveSettings();
        }

        // Code to execute when the application is closing (eg, user hit Back)
        // This code will not execute when the application is deactivated
        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            mtiks.Instance.Stop();
            appSession.close();
            RecentItemActions.SaveServers();
            RecentItemActions.SaveRecentItems();
            RecentItemActions.SaveSettings();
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

        private void InitializePhoneApplication()
        {
            if (phoneApplicationInitialized)
            {
                return;
            }
            // Forward and back navigation both fade, with the outgoing and incoming pages
            // animating at the same time.
            RadTransition transition = new RadTransition();
            transition.BackwardInAnimation = this.Resources["fadeInAnimation"] as RadFadeAnimation;
            transition.BackwardOutAnimation = this.Resources["fadeOutAnimation"] as RadFadeAnimation;
            transition.ForwardInAnimation = this.Resources["fadeInAnimation"] as RadFadeAnimation;
            transition.ForwardOutAnimation = this.Resources["fadeOutAnimation"] as RadFadeAnimation;
            transition.PlayMode = TransitionPlayMode.Simultaneously;

            RadPhoneApplicationFrame phoneApplicationTransitionFrame = new RadPhoneApplicationFrame();
            phoneApplicationTransitionFrame.OrientationChangeAnimation = this.Resources["fadeInAnimation"] as RadFadeAnimation;  RootFrame = phoneApplicationTransitionFrame;

            // RootVisual is set only after the first navigation, so the splash screen stays up
            // until the first page is ready.
            RootFrame.Navigated += CompleteInitializePhoneApplication;

            // Handle navigation failures
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;

            // Ensure we don't initialize again
            phoneApplicationInitialized = true;
        }
        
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
