/*
 * Holds the Tools tab's bindable state and fills it from three sources: the local store (groups,
 * waypoints, routes, announcements), the account server (user, confirmed groups, tenders) and
 * files in local app data (the fishing document index). Several loaders run after awaited calls
 * and post their results to the main thread before touching bound properties. The sharing methods
 * update both sides of a group–feature link, save both, and then hand the feature to the location
 * sharing service. The last tender load is kept so a status filter change can rebuild the
 * processor cards without a new request.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BrideZa.Models;
using BrideZa.Persistence;
using BrideZa.Services;
using BrideZa.Services.AWSServices;
using DrasaRo.Delegates;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;

namespace BrideZa.ViewModels
{
    /// <summary>
    /// State of the Tools tab: the account, the user's groups and invitations, what is shared with
    /// a group, announcements, documents and the processors' tenders.
    /// </summary>
    public class AccountToolingViewModal : BaseViewModel
    {
        readonly ISQLiteDatastore _datastore;
        readonly IAWSInterface _awsInterface;
        readonly IAccountWebServicesInterface _accountWebServices;

        /// <summary>
        /// Tenders of the last processor load, refiltered when the status filter changes.
        /// </summary>
        ProcessorRoot _processorRoot;

        /// <summary>
        /// GroupShareUpdated starts or stops this background GPS reader, and its IsTracking value
        /// is copied into IsBackgroundLocationSharing.
        /// </summary>
        public BackgroundGPSDelegate LocalGpsDelegate { get; }

        public AccountToolingViewModal(ISQLiteDatastore datastore, IAWSInterface awsInterface, IAccountWebServicesInterface accountWebServices, BackgroundGPSDelegate gpsDelegate)
        {
            _datastore = datastore;
            _awsInterface = awsInterface;
            _accountWebServices = accountWebServices;
            LocalGpsDelegate = gpsDelegate;
            Title = "Tools";
        }

        #region Lists
        /// <summary>
        /// Holds only the groups whose member list contains the stored user sub. LoadGroups clears
        /// and refills it.
        /// </summary>
        ObservableCollection<Group> groupList = new ObservableCollection<Group>();
        public ObservableCollection<Group> GroupList
        {
            get { return groupList; }
            set { SetProperty(ref groupList, value); }
        }

        ObservableCollection<Group> pendingGroupList = new ObservableCollection<Group>();
        public ObservableCollection<Group> PendingGroupList
        {
            get { return pendingGroupList; }
            set { SetProperty(ref pendingGroupList, value); }
        }

        /// <summary>
        /// LoadSharingWaypoints refills this for the group being edited, setting each waypoint's
        /// Shared flag against that group.
        /// </summary>
        ObservableCollection<Waypoint> waypointList = new ObservableCollection<Waypoint>();
        public ObservableCollection<Waypoint> WaypointList
        {
            get { return waypointList; }
            set { SetProperty(ref waypointList, value); }
        }

        /// <summary>
        /// LoadSharingRoute refills this in the same way for routes.
        /// </summary>
        ObservableCollection<Route> routeList = new ObservableCollection<Route>();
        public ObservableCollection<Route> RouteList
        {
            get { return routeList; }
            set { SetProperty(ref routeList, value); }
        }

        /// <summary>
        /// LoadAnnouncements clears and refills this with at most the requested number of newest
        /// matches.
        /// </summary>
        ObservableCollection<ChatMessage> announcementList = new ObservableCollection<ChatMessage>();
        public ObservableCollection<ChatMessage> AnnouncementList
        {
            get { return announcementList; }
            set { SetProperty(ref announcementList, value); }
        }

        ObservableCollection<FishingDocContainer> documentStoreList = new ObservableCollection<FishingDocContainer>();
        /// <summary>
        /// The fishing document index that the AWS service keeps in local app data
        /// (fishing_docs.json); read on first use once the file is there.
        /// </summary>
        public ObservableCollection<FishingDocContainer> DocumentStoreList
        {
            get
            {
                // An empty list tries the load again on every read, so the index appears once
                // DownloadMissingFishingDocs has written fishing_docs.json. A null list set
                // through the setter is returned as is.
                if (documentStoreList != null && documentStoreList.Count == 0)
                {
                    LoadDocumentStore();
                }
                return documentStoreList;
            }
            set { SetProperty(ref documentStoreList, value); }
        }

        void LoadDocumentStore()
        {
            try
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "fishing_docs.json");
                // Until that file exists, nothing is loaded and the list stays empty.
                if (File.Exists(path))
                {
                    // Adds into the existing collection instead of replacing it, so bound views
                    // keep the same instance. A null deserialization result adds nothing.
                    foreach (var container in JsonConvert.DeserializeObject<List<FishingDocContainer>>(File.ReadAllText(path)) ?? new List<FishingDocContainer>())
                    {
                        documentStoreList.Add(container);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// FilterProcessors replaces this whole collection on each rebuild rather than editing it
        /// in place.
        /// </summary>
        ObservableCollection<ProcessorListItem> processorList = new ObservableCollection<ProcessorListItem>();
        public ObservableCollection<ProcessorListItem> ProcessorList
        {
            get { return processorList; }
            set { SetProperty(ref processorList, value); }
        }
        #endregion

        #region State
        public bool delayedStartFinished { get; set; }

        bool groupsLoaded;
        public bool GroupsLoaded
        {
            get { return groupsLoaded; }
            set { SetProperty(ref groupsLoaded, value); }
        }

        bool signedIn;
        public bool SignedIn
        {
            get { return signedIn; }
            set { SetProperty(ref signedIn, value); }
        }

        bool isExpandersExpanded;
        public bool IsExpandersExpanded
        {
            get { return isExpandersExpanded; }
            set { SetProperty(ref isExpandersExpanded, value); }
        }

        bool pendingGroupsVisibile;
        public bool PendingGroupsVisibile
        {
            get { return pendingGroupsVisibile; }
            set { SetProperty(ref pendingGroupsVisibile, value); }
        }

        string userName = "User N/A";
        public string UserName
        {
            get { return userName; }
            set { SetProperty(ref userName, value); }
        }

        string vesselName = "Vessel N/A";
        public string VesselName
        {
            get { return vesselName; }
            set { SetProperty(ref vesselName, value); }
        }

        public Group ActiveGroup { get; set; }

        bool isBackgroundLocationSharing;
        public bool IsBackgroundLocationSharing
        {
            get { return isBackgroundLocationSharing; }
            set { SetProperty(ref isBackgroundLocationSharing, value); }
        }

        bool processorsLoaded;
        public bool ProcessorsLoaded
        {
            get { return processorsLoaded; }
            set { SetProperty(ref processorsLoaded, value); }
        }

        bool processorsVisible;
        public bool ProcessorsVisible
        {
            get { return processorsVisible; }
            set { SetProperty(ref processorsVisible, value); }
        }

        /// <summary>
        /// Starts as just "All". LoadProcessorData replaces it with "All" followed by the tender
        /// statuses it finds.
        /// </summary>
        ObservableCollection<string> tenderStatusOptions = new ObservableCollection<string> { "All" };
        public ObservableCollection<string> TenderStatusOptions
        {
            get { return tenderStatusOptions; }
            set { SetProperty(ref tenderStatusOptions, value); }
        }

        string selectedTenderStatus = "All";
        public string SelectedTenderStatus
        {
            get { return selectedTenderStatus; }
            set
            {
                // SetProperty returns false for an unchanged value, so picking the same status
                // again does not rebuild the cards.
                if (SetProperty(ref selectedTenderStatus, value))
                {
                    FilterProcessors();
                }
            }
        }
        #endregion

        #region Account
        /// <summary>
        /// Signed in means a user sub is stored, as the page itself checks.
        /// </summary>
        public async Task<bool> CheckSignedIn()
        {
            try
            {
                // Any failure reading secure storage counts as not signed in.
                return !string.IsNullOrEmpty(await SecureStorage.GetAsync("user_sub"));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Takes the user's name and vessel from the account server.
        /// </summary>
        public async Task LoadUserInfo()
        {
            var info = await _accountWebServices.GetUser();
            // A null answer, or one without a user, leaves the "N/A" placeholders and SignedIn as
            // they were.
            if (info?.User != null)
            {
                // The awaited call may continue off the UI thread, so the bound properties are set
                // through a main-thread post.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    UserName = info.User.UserName;
                    VesselName = info.User.Vessel;
                    SignedIn = true;
                });
            }
        }
        #endregion

        #region Groups
        /// <summary>
        /// Reloads the groups the user is a member of. Confirmed groups the device does not hold
        /// yet (one just joined) are taken from the account server; groups it holds keep their
        /// local state.
        /// </summary>
        public async void LoadGroups()
        {
            try
            {
                // The stored sub is what membership is matched against further down.
                var usersub = await SecureStorage.GetAsync("user_sub");
                var groups = await _datastore.GetGroups();
                // Only a signed-in session asks the server. Otherwise the list comes from the
                // local store alone. LoadUserInfo sets SignedIn through a main-thread post, so
                // server groups are fetched only after that post has run.
                if (SignedIn)
                {
                    var info = await _accountWebServices.GetUser();
                    foreach (var group in info?.ConfirmedGroups ?? new List<Group>())
                    {
                        // Groups already stored are skipped, so the server copy never overwrites
                        // their local state.
                        if (!groups.Any(g => g.GUID == group.GUID))
                        {
                            await _datastore.UpdateGroupFromWeb(group);
                        }
                    }
                    // Reads the store again so newly saved groups are listed with the rest.
                    groups = await _datastore.GetGroups();
                }
                // Groups with a null member list are dropped, as are those whose members do not
                // include the user's sub.
                var userGroups = groups.Where(g => g.Members != null && g.Members.Exists(m => m.GUID == usersub)).ToList();
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    GroupList.Clear();
                    foreach (var group in userGroups)
                    {
                        GroupList.Add(group);
                    }
                    // Two groups give true, and three or more give false.
                    IsExpandersExpanded = userGroups.Count < 3;
                    GroupsLoaded = true;
                });
            }
            catch (Exception)
            {
                // Set on failure too, so the loaded state is reached however the load ends.
                GroupsLoaded = true;
            }
        }

        /// <summary>
        /// After a group starts or stops sharing its location: while any group shares, the
        /// background GPS reads and the position is sent; with none, the reading stops.
        /// </summary>
        public async void GroupShareUpdated()
        {
            try
            {
                var groups = await _datastore.GetGroups();
                // One sharing group is enough to keep tracking on. Sharing is started, then GPS
                // reading, and a position is sent right away.
                if (groups.Any(g => g.SharingLocation))
                {
                    App.StartLocationShare();
                    await LocalGpsDelegate.StartReading();
                    App.LocationSharing.SendShareLocation();
                }
                else
                {
                    await LocalGpsDelegate.StopReading();
                }
                // Taken from the delegate rather than from the group check, so the flag shows
                // whether reading actually started.
                IsBackgroundLocationSharing = LocalGpsDelegate.IsTracking;
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region Sharing waypoints and routes
        /// <summary>
        /// The user's waypoints, each marked Shared when the group holds it.
        /// </summary>
        public async Task LoadSharingWaypoints(Group group)
        {
            var waypoints = await _datastore.GetWaypoints(false);
            WaypointList.Clear();
            foreach (var waypoint in waypoints)
            {
                // Shared is worked out only at load time. A group with no shared list marks
                // nothing as shared.
                waypoint.Shared = group.SharedFeaturesGUIDs?.Contains(waypoint.GUID) ?? false;
                WaypointList.Add(waypoint);
            }
        }

        /// <summary>
        /// The user's routes, each marked Shared when the group holds it.
        /// </summary>
        public async Task LoadSharingRoute(Group group)
        {
            var routes = await _datastore.GetRoutes();
            RouteList.Clear();
            foreach (var route in routes)
            {
                route.Shared = group.SharedFeaturesGUIDs?.Contains(route.GUID) ?? false;
                RouteList.Add(route);
            }
        }

        public async void StartSharingGroup(Group group, Waypoint waypoint)
        {
            try
            {
                // The Contains check stops the group's list from getting a duplicate when the same
                // waypoint is shared twice.
                if (!group.SharedFeaturesGUIDs.Contains(waypoint.GUID))
                {
                    group.SharedFeaturesGUIDs.Add(waypoint.GUID);
                }
                await _datastore.UpdateGroup(group);

                // GroupGUIDList is a comma-separated string, and empty entries are dropped on
                // split. For example, "g1,,g2" shared with g3 becomes "g1,g2,g3".
                var groupslist = new List<string>((waypoint.GroupGUIDList ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries));
                if (!groupslist.Contains(group.GUID))
                {
                    groupslist.Add(group.GUID);
                }
                // Spaces are stripped from the joined text, so entries "g1" and " g2" are saved as
                // "g1,g2".
                waypoint.GroupGUIDList = string.Join(",", groupslist).Replace(" ", "");
                waypoint.LastUpdatedTicks = DateTime.UtcNow.Ticks;
                await _datastore.UpdateWaypoint(waypoint);

                // Sent only after both the group and the waypoint are saved, so the waypoint goes
                // out already naming the group.
                App.LocationSharing.SendWaypointorRoute(waypoint);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// As EditWaypointViewModel.StopSharingGroup: the group forgets the waypoint and the server
        /// is told to remove it from the group.
        /// </summary>
        public async void StopSharingGroup(Group group, Waypoint waypoint)
        {
            try
            {
                // Remove does nothing when the waypoint was not in the list, so stopping twice
                // only saves again.
                group.SharedFeaturesGUIDs.Remove(waypoint.GUID);
                await _datastore.UpdateGroup(group);

                var groupslist = new List<string>((waypoint.GroupGUIDList ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries));
                groupslist.Remove(group.GUID);
                waypoint.GroupGUIDList = string.Join(",", groupslist).Replace(" ", "");
                waypoint.LastUpdatedTicks = DateTime.UtcNow.Ticks;
                await _datastore.UpdateWaypoint(waypoint);

                // The group is passed separately because the waypoint's saved list no longer names
                // it.
                App.LocationSharing.SendWaypointorRoute(waypoint, null, group.GUID);
            }
            catch (Exception)
            {
            }
        }

        public async void ShareRoute(Group group, Route route)
        {
            try
            {
                if (!group.SharedFeaturesGUIDs.Contains(route.GUID))
                {
                    group.SharedFeaturesGUIDs.Add(route.GUID);
                }
                await _datastore.UpdateGroup(group);

                // Routes keep their groups in a list rather than the comma-separated string
                // waypoints use. Both sides are kept free of duplicates with Contains.
                if (!route.SharedGroupsGUID.Contains(group.GUID))
                {
                    route.SharedGroupsGUID.Add(group.GUID);
                }
                route.LastUpdatedTicks = DateTime.UtcNow.Ticks;
                await _datastore.UpdateRoute(route);

                // A route goes in the second argument, with null in the waypoint's place.
                App.LocationSharing.SendWaypointorRoute(null, route);
            }
            catch (Exception)
            {
            }
        }

        public async void StopRouteShare(Group group, Route route)
        {
            try
            {
                group.SharedFeaturesGUIDs.Remove(route.GUID);
                await _datastore.UpdateGroup(group);

                route.SharedGroupsGUID.Remove(group.GUID);
                route.LastUpdatedTicks = DateTime.UtcNow.Ticks;
                await _datastore.UpdateRoute(route);

                // As with waypoints, the group is passed separately because the route's saved list
                // no longer holds it.
                App.LocationSharing.SendWaypointorRoute(null, route, group.GUID);
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region Announcements
        /// <summary>
        /// The newest stored announcements, at most count; a filter keeps those whose text
        /// contains it, null keeps all.
        /// </summary>
        public async void LoadAnnouncements(string filter, int count)
        {
            try
            {
                // Reads directly from the SQLite connection resolved from the app's services, not
                // through the datastore.
                var connection = Application.Current.Handler.MauiContext.Services.GetService<ISQLiteDb>().GetConnection();
                // Either type field marking "announcement" is enough to include a message.
                var announcements = await connection.Table<ChatMessage>()
                    .Where(m => m.MessageType == "announcement" || m.MessageContentType == "announcement")
                    .ToListAsync();
                // Filtering and ordering run in memory after the table query. For example, filter
                // "tide" with count 5 keeps messages whose text or data contains "tide" in any
                // letter case and shows the five newest by SentTime. A count of 0 shows none.
                var shown = announcements
                    .Where(m => filter == null || (m.MessageString ?? "").Contains(filter, StringComparison.OrdinalIgnoreCase)
                        || (m.MessageData ?? "").Contains(filter, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(m => m.SentTime)
                    .Take(count)
                    .ToList();
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    AnnouncementList.Clear();
                    foreach (var announcement in shown)
                    {
                        AnnouncementList.Add(announcement);
                    }
                });
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region Processors
        /// <summary>
        /// Loads the processors and their tenders from the fleet service.
        /// </summary>
        public async Task LoadProcessorData()
        {
            // A null answer leaves _processorRoot null, so the rebuild below shows no processor
            // cards.
            _processorRoot = await _accountWebServices.GetTenders();
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Statuses are distinct, non-empty and sorted, and placed after "All". For
                // example, tenders marked Open, Closed, Open and "" give All, Closed, Open.
                var statuses = (_processorRoot?.Tenders ?? new List<Tender>())
                    .Select(t => t.status).Where(s => !string.IsNullOrEmpty(s)).Distinct().OrderBy(s => s);
                // Replacing the options does not reset SelectedTenderStatus, so a status missing
                // from the new list filters every processor down to zero tenders until the
                // selection changes.
                TenderStatusOptions = new ObservableCollection<string>(new[] { "All" }.Concat(statuses));
                // Called directly because the selection may be unchanged, and so the setter would
                // not rebuild.
                FilterProcessors();
                ProcessorsLoaded = true;
            });
        }

        void FilterProcessors()
        {
            var tenders = _processorRoot?.Tenders ?? new List<Tender>();
            var items = new ObservableCollection<ProcessorListItem>();
            foreach (var processor in _processorRoot?.Processors ?? new List<Processor>())
            {
                // Tenders are matched to their processor by processorGUID. A processor with no
                // matching tender still gets a card, with a count of 0.
                var filtered = tenders.Where(t => t.processorGUID == processor.GUID
                    && (SelectedTenderStatus == "All" || t.status == SelectedTenderStatus)).ToList();
                items.Add(new ProcessorListItem
                {
                    Processor = processor,
                    DisplayName = processor.GroupName,
                    FilteredTenders = filtered,
                    TenderCount = filtered.Count
                });
            }
            // ProcessorsVisible follows the number of processors, not tenders, so cards stay
            // visible even when the filter leaves them all empty.
            ProcessorList = items;
            ProcessorsVisible = items.Count > 0;
        }
        #endregion
    }

    /// <summary>
    /// One processor card on the Tools tab: the processor and its tenders under the status filter.
    /// </summary>
    public class ProcessorListItem
    {
        public Processor Processor { get; set; }
        public string DisplayName { get; set; }
        public List<Tender> FilteredTenders { get; set; }
        /// <summary>
        /// Copied from FilteredTenders.Count when the card is built.
        /// </summary>
        public int TenderCount { get; set; }
        public bool IsExpanded { get; set; }
    }
}
