/*
 * Maps route names to page types so Shell navigation by name can build and push those pages, and
 * lets callers switch the visible tab by its name. The constructor loads the XAML first, then
 * registers every route once per shell instance. ChangeTab works on the tab fields that the XAML
 * load creates, so it is only usable after construction.
 */
namespace BrideZa
{
    public partial class AppShell : Shell
    {
        /// <summary>
        /// Constructor to define all current registeded routes
        /// </summary>
        public AppShell()
        {
            // Builds the shell from XAML and fills NavTab, ImageryTab, LogsTab and ToolsTab, which
            // ChangeTab reads later.
            InitializeComponent();

            // Each name must be registered only once, because Xamarin.Forms throws when the same
            // route name is registered again.
            Routing.RegisterRoute("ItemDetailPage", typeof(Views.ItemDetailPage));

            // This route name contains a slash, so it names NewItemPage under ItemsPage rather
            // than as a standalone route.
            Routing.RegisterRoute("ItemsPage/NewItemPage", typeof(Views.NewItemPage));

            Routing.RegisterRoute("SettingsPage", typeof(Views.SettingsPage));

            Routing.RegisterRoute("ViewWaypointsPage", typeof(Views.ViewWaypointsPage));

            Routing.RegisterRoute("RoutesList", typeof(Views.RoutesList));
            Routing.RegisterRoute("WatchAlarmControlModal", typeof(Views.Modals.WatchAlarmControlModal));

            Routing.RegisterRoute("DownloadCustomMapPage", typeof(Views.DownloadCustomMapPage));

            Routing.RegisterRoute("FeedbackPage", typeof(Views.FeedbackPage));
            Routing.RegisterRoute("AboutPage", typeof(Views.AboutPage));

            Routing.RegisterRoute("LogEntryPage", typeof(Views.LogEntryPage));

            Routing.RegisterRoute("EditGroup", typeof(Views.Modals.AccountManagement.EditGroup));

            Routing.RegisterRoute("TideStationList", typeof(Views.Modals.TideStationList));

            Routing.RegisterRoute("LogVisualizationPage", typeof(Views.Modals.LogVisualizationPage));
            Routing.RegisterRoute("TutorialModal", typeof(Views.TutorialModal));

            Routing.RegisterRoute("PopupMapModal", typeof(Views.Modals.PopupMapModal));

            Routing.RegisterRoute("TideViewModal", typeof(Views.Modals.TideViewModal));

            Routing.RegisterRoute("ImageViewer", typeof(Views.Modals.ImageViewer));

            Routing.RegisterRoute("EditRoutePage", typeof(Views.EditRoutePage));

            Routing.RegisterRoute("EditWaypointPage", typeof(Views.EditWaypointPage));

            Routing.RegisterRoute("EditBoundaryPage", typeof(Views.EditBoundaryPage));

            Routing.RegisterRoute("BoundaryListPage", typeof(Views.BoundaryListPage));

            Routing.RegisterRoute("LogAnalyticsPage", typeof(Views.LogAnalyticsPage));

            Routing.RegisterRoute("WeatherDetail", typeof(Views.WeatherDetail));

            Routing.RegisterRoute("CounterPopupPage", typeof(Views.Modals.CounterPopupPage));

            Routing.RegisterRoute("AISFilterModal", typeof(Views.Modals.AISFilterModal));

            Routing.RegisterRoute("SignUp", typeof(Views.Modals.AccountManagement.SignUp));

            Routing.RegisterRoute("SignIn", typeof(Views.Modals.AccountManagement.SignIn));

            Routing.RegisterRoute("WelcomePageModal", typeof(Views.Modals.WelcomePageModal));
            Routing.RegisterRoute("TermsPage", typeof(Views.Modals.TermsPage));

            Routing.RegisterRoute("ChatWindow", typeof(Views.Modals.Chat.ChatWindow));
            Routing.RegisterRoute("MyAccount", typeof(Views.Modals.AccountManagement.MyAccount));
        }

        public void ChangeTab(string name)
        {
            // CurrentItem must be set on the UI thread, and callers may run on any thread. The
            // change is queued, so this method returns before the tab actually switches.
            Device.BeginInvokeOnMainThread(() =>
            {
                // Matching is exact and case-sensitive. For example, "LogsTab" selects LogsTab,
                // while "logstab" matches no case.
                switch (name)
                {
                    case "NavTab":
                        CurrentItem = NavTab;
                        break;
                    case "ImageryTab":
                        CurrentItem = ImageryTab;
                        break;
                    case "LogsTab":
                        CurrentItem = LogsTab;
                        break;
                    case "ToolsTab":
                        CurrentItem = ToolsTab;
                        break;
                    // An unknown name leaves the current tab unchanged and raises no error.
                    default:
                        break;
                }
            });
        }
    }
}
