/*
 * Sets up and tears down the WPF application. The constructor fixes the process culture to en-US
 * and routes unhandled dispatcher exceptions to the error handler, which then exits the app.
 * Startup shows a splash screen and initializes error handling, settings and IO. It then loads the
 * startup or most recent device profile on a worker thread while holding the UI lock, and finally
 * shows the main window. Exit stops the API server, unloads the profile, shuts down IO and
 * logging, and ends the process once the dispatcher has shut down.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using USBIO;
using static Pages.FilePaths;
using static Pages.ErrorHandling;
using System.Globalization;
using System.Windows.Markup;

namespace Pages
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Becomes true only at the end of startup, from a Background-priority dispatcher callback,
        /// so it flips after higher-priority UI work already queued has run.
        /// </summary>
        internal static bool IsLoaded { get; private set; }
        public App()
        {
            // Passing false ignores the user's customized regional overrides, so formatting is
            // plain en-US.
            CultureInfo noPrefix = new CultureInfo("en-US", false);
            CultureInfo.DefaultThreadCurrentCulture = noPrefix;
            CultureInfo.DefaultThreadCurrentUICulture = noPrefix;

            // WPF bindings format with the element's Language rather than CurrentCulture, so the
            // default is overridden for every FrameworkElement.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                    typeof(FrameworkElement),
                        new FrameworkPropertyMetadata(
                               XmlLanguage.GetLanguage(noPrefix.IetfLanguageTag)));

            Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;
        }

        protected override async void OnStartup(StartupEventArgs e)
        {
            SplashScreen splash = new SplashScreen()
            {
                VersionInfo = $"{About.AssemblyVersion}, {About.AssemblyBuildDate}",
                StatusMessage = "... Initializing"
            };

            splash.Show();

            ErrorHandling.Initialize();

            MainWindow = Pages.MainWindow.Instance;
            AppSettings.ReadSettingsINI();
            IOController.OnStartup();

            // The configured startup device wins over the most recent one; when both are null, no
            // profile is loaded.
            DeviceInfo? lastDevice = AppSettings.StartupDevice ?? FilePaths.GetMostRecentDevice();

            Pages.MainWindow.Instance.PrepareMenus();

            using (await StateMachine.UILock.LockAsync())
            {
                if (lastDevice != null)
                {
                    // This Progress is created on the UI thread, so reports from the worker task
                    // are posted back to it before touching the splash.
                    Progress<string> progress = new Progress<string>(x => { splash.StatusMessage = x; });
                    await Task.Run(() =>
                    {
                        try
                        {
                            API.InternalAPI.LoadProfile(lastDevice, progress);
                        }
                        catch (Exception ex)
                        {
                            // A failed load is reported and ProfileLoading is reset, so the app
                            // still opens without a profile.
                            ErrorHandling.RaiseError(2004, ex.Message, ex, false);
                            StateMachine.ProfileLoading = false;
                        }
                    });

                    Pages.MainWindow.ClearProfileChangingPage();
                }
            }

            splash.Close();
            MainWindow.Show();

            // A null active profile counts as zero devices, so no page is selected.
            if ((StateMachine.ActiveProfile?.DeviceCount ?? 0) > 0)
            {

                Pages.MainWindow.SetSelectedPage(StateMachine.ActiveProfile!.Devices.First().StartPage, false);
            }


            Dispatcher.Invoke(DispatcherPriority.Background, () =>
            {
                Task.Delay(20).Wait();
                IsLoaded = true;
            });


        }

        public static async void ApplicationExit()
        {
            if (APIServer.IsEnabled)
                await APIServer.StopServer();


            API.InternalAPI.UnloadProfile(true);
            IOController.OnShutdown();
            await Logging.ActivityLog.Shutdown();

            // The handler is attached before InvokeShutdown, so the process exits once the
            // dispatcher finishes.
            Current.Dispatcher.ShutdownFinished += (o, e) =>
            {
                Environment.Exit(0);
            };

            Current?.Dispatcher.InvokeShutdown();
        }

        private void Current_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            ErrorHandling.RaiseError(-1, "Unhandled Application Exception: " + e.Exception.Message, e.Exception, false);
            // Every unhandled dispatcher exception shuts the application down after being
            // reported.
            ApplicationExit();
        }
    }
}
