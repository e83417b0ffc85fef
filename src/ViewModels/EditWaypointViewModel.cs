/*
 * Backs the waypoint editor: it loads one waypoint from the navigation query or a constructor
 * argument, decides whether the user may edit it, and offers icon choices, saving, deleting and
 * group sharing. Both entry points apply the same rule: system-created waypoints and waypoints
 * owned by another signed-in user are read-only, and the signed-in user claims an unowned
 * waypoint. A sharing change is written to the group in the store, recorded on the waypoint's
 * comma-separated GroupGUIDList and stamped with a new LastUpdatedTicks. The waypoint is then sent
 * and the shared-group list is reloaded.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using BrideZa.Models;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Newtonsoft.Json;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using System.Web;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BrideZa.ViewModels
{
    public class EditWaypointViewModel : BaseViewModel, IQueryAttributable
    {
        Waypoint waypoint;

        bool isSharedWithGroups;
        bool readOnly;
        ObservableCollection<Group> sharedGroups;

        public Waypoint WaypointEdit
        {
            get { return waypoint; }
            set
            {
                waypoint = value;
                OnPropertyChanged("WaypointEdit");
            }
        }

        public bool IsSharedWithGroups
        {
            get { return isSharedWithGroups; }
            set
            {
                isSharedWithGroups = value;
                OnPropertyChanged("IsSharedWithGroups");
            }
        }

        public bool ReadOnly
        {
            get { return readOnly; }
            set
            {
                readOnly = value;
                OnPropertyChanged("ReadOnly");
            }
        }

        public ObservableCollection<Group> SharedGroups
        {
            get { return sharedGroups; }
            set
            {
                sharedGroups = value;
                OnPropertyChanged("SharedGroups");
            }
        }

        private ObservableCollection<LogIcons> icons = new();
        public ObservableCollection<LogIcons> Icons
        {
            get { return icons; }
            set
            {
                icons = value; OnPropertyChanged("Icons");
            }
        }


        /// <summary>
        /// For example, with UserSub "u1" and OwnerGUID "u2" the waypoint is read-only, and with
        /// OwnerGUID null it becomes owned by "u1". An empty UserSub leaves ownership and ReadOnly
        /// as they are.
        /// </summary>
        public EditWaypointViewModel(Waypoint waypoint)
        {
            WaypointEdit = waypoint;

            if (waypoint.WayPointType == "SystemCreated")
            {
                ReadOnly = true;
            }
            else if ((App.AppSettings.UserSub != "") && (WaypointEdit.OwnerGUID != null) && (App.AppSettings.UserSub != WaypointEdit.OwnerGUID))
            {
                ReadOnly = true;
            }
            else if ((WaypointEdit.OwnerGUID == null) && (App.AppSettings.UserSub != ""))
            {
                WaypointEdit.OwnerGUID = App.AppSettings.UserSub;
            }
            LoadIconOptions();

            LoadSharedGroups();
        }


        public EditWaypointViewModel()
        {
        }


        /// <summary>
        /// The "waypoint" key wins over "logEntry"; either value must be URL-encoded waypoint JSON.
        /// Any exception, including one from a null query, falls back to a new Waypoint with icons
        /// loaded but no shared groups.
        /// </summary>
        public void ApplyQueryAttributes(IDictionary<string, object> query)
        {
            try
            {
                if (query.ContainsKey("waypoint"))
                {
                    string sWaypoint = HttpUtility.UrlDecode(query["waypoint"] as string);
                    WaypointEdit = JsonConvert.DeserializeObject<Waypoint>(sWaypoint);
                }
                else if (query.ContainsKey("logEntry"))
                {
                    string sWaypoint = HttpUtility.UrlDecode(query["logEntry"] as string);
                    WaypointEdit = JsonConvert.DeserializeObject<Waypoint>(sWaypoint);
                }
                else
                {
                    WaypointEdit = new Waypoint();
                }

                if (WaypointEdit.WayPointType == "SystemCreated")
                {
                    ReadOnly = true;
                }
                else if ((App.AppSettings.UserSub != "") && (WaypointEdit.OwnerGUID != null) && (App.AppSettings.UserSub != WaypointEdit.OwnerGUID))
                {
                    ReadOnly = true;
                }
                else if ((WaypointEdit.OwnerGUID == null) && (App.AppSettings.UserSub != ""))
                {
                    WaypointEdit.OwnerGUID = App.AppSettings.UserSub;
                }

                LoadIconOptions();

                LoadSharedGroups();
            }
            catch (Exception)
            {
                // use a default waypoint if nothing passed to page
                WaypointEdit = new Waypoint();
                LoadIconOptions();
            }

        }


        /// <summary>
        /// Declared async void, so callers continue before SharedGroups is replaced;
        /// IsSharedWithGroups is updated only after the store returns.
        /// </summary>
        public async void LoadSharedGroups()
        {
            // group id will be null as we are looking for all groups, filtered to the waypoint
            var pGroups = await SqlDataStore.GetGroups(null, WaypointEdit.GUID);
            SharedGroups = new ObservableCollection<Group>(pGroups);

            IsSharedWithGroups = SharedGroups.Count > 0;
        }

        /// <summary>
        /// A LocalId of 0 marks a waypoint not yet stored; any other value updates the existing
        /// row.
        /// </summary>
        public void SaveWaypoint()
        {
            if (WaypointEdit.LocalId == 0)
            {
                SqlDataStore.AddWaypoint(WaypointEdit);
            }
            else
            {
                SqlDataStore.UpdateWaypoint(WaypointEdit);
            }
        }

        /// <summary>
        /// True if any stored route's WaypointsBlob contains this waypoint's GUID. A route whose
        /// check throws is ignored, and all routes are scanned even after a match.
        /// </summary>
        public async Task<bool> CheckDeleteWaypoint()
        {
            // check if any of the routes contain this waypoint
            IEnumerable<Route> routes = await SqlDataStore.GetRoutes();

            bool foundFlag = false;

            foreach (var route in routes)
            {
                try
                {
                    if (route.WaypointsBlob.Contains(WaypointEdit.GUID))
                    {
                        foundFlag = true;
                    }
                }
                catch (Exception ex)
                {
                    // Ignore Route
                }
            }

            return foundFlag;
        }

        /// <summary>
        /// Removes this waypoint's GUID from each route that holds it, saves each such route, and
        /// deletes the waypoint last. An exception from any route stops the method before the
        /// delete and reaches the caller.
        /// </summary>
        public async Task CleanUpAndDelete()
        {
            // check if any of the routes contain this waypoint
            IEnumerable<Route> routes = await SqlDataStore.GetRoutes();

            // Check all routes for the waypoint and remove it if found
            foreach (var route in routes)
            {
                if (route.WaypointsBlob.Contains(WaypointEdit.GUID))
                {
                    // Remove the waypoint from the route
                    route.Waypoints.Remove(WaypointEdit.GUID);
                    await SqlDataStore.UpdateRoute(route);
                }
            }

            await DeleteWaypoint();
        }

        public async Task DeleteWaypoint()
        {
            await SqlDataStore.DeleteWaypoint(WaypointEdit);
        }

        /// <summary>
        /// Rebuilds the icon choices from embedded resources whose names contain the icon prefix,
        /// sorted by name. It marks as selected the one whose name equals the waypoint's
        /// IconSource, so WaypointEdit must be set first.
        /// </summary>
        public void LoadIconOptions()
        {
            var assembly = GetType().GetTypeInfo().Assembly;

            ObservableCollection<LogIcons> tempIcons = new ObservableCollection<LogIcons>();
            var manifestResources = assembly.GetManifestResourceNames().ToList();
            manifestResources.Sort();

            foreach (var aResource in manifestResources)
            {
                if (aResource.Contains("DrasaRo.Resources.Icons."))
                {
                    using (Stream? stream = assembly.GetManifestResourceStream(aResource))
                    {
                        // The bytes are read once, and the ImageSource factory wraps them in a new
                        // stream on each call, so the image can load again after the resource
                        // stream is closed.
                        byte[] icon = Mapsui.Extensions.StreamExtensions.ToBytes(stream);        // for an image

                        bool IconFlag = false;
                        if (WaypointEdit.IconSource == aResource)
                        {
                            IconFlag = true;
                        }

                        LogIcons logIcon = new LogIcons
                        {
                            Name = aResource,
                            IconSource = ImageSource.FromStream(() => new MemoryStream(icon)),
                            Selected = IconFlag,
                        };
                        tempIcons.Add(logIcon);
                    }
                }
            }

            // Assigned once at the end, so the page sees a single change.
            Icons = tempIcons;
        }

        /// <summary>
        /// Declared async void; exceptions, including one from a null GroupGUIDList, go only to the
        /// debug output.
        /// </summary>
        public async void StopSharingGroup(Group group)
        {
            try
            {
                // When you stop sharing, remove it from the local list. Nobody else cares
                group.SharedFeaturesGUIDs.Remove(this.WaypointEdit.GUID);

                // update the record of what was shared.
                await SqlDataStore.UpdateGroup(group);

                // Update the local group list from all device comms
                var groupslist = new List<string>(WaypointEdit.GroupGUIDList.Split(','));

                // For example, "g1,g2" with g2 removed becomes "g1"; spaces are then stripped from
                // the joined list.
                groupslist.Remove(group.GUID);

                WaypointEdit.GroupGUIDList = string.Join(",", groupslist.ToArray()).Replace(" ", "");

                // A new version: a send of the same one (as when it was shared) holds back sends
                // of it for 5 minutes, and the message below carries the new group list too.
                WaypointEdit.LastUpdatedTicks = DateTime.UtcNow.Ticks;

                // Update the group with the waypoint removed
                App.LocationSharing.SendWaypointorRoute(WaypointEdit, null, group.GUID);

                // refresh the shared groups
                LoadSharedGroups();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
            }
        }

        /// <summary>
        /// The counterpart of StopSharingGroup: the group holds the waypoint and the waypoint names
        /// the group, then the waypoint is sent.
        /// </summary>
        public async void ShareWithGroup(Group group)
        {
            try
            {
                if (!group.SharedFeaturesGUIDs.Contains(WaypointEdit.GUID))
                    group.SharedFeaturesGUIDs.Add(WaypointEdit.GUID);
                await SqlDataStore.UpdateGroup(group);

                // Empty entries are dropped and a null list counts as empty, so a first share with
                // g1 gives "g1" and sharing again adds nothing.
                var groupslist = new List<string>((WaypointEdit.GroupGUIDList ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries));
                if (!groupslist.Contains(group.GUID))
                    groupslist.Add(group.GUID);
                WaypointEdit.GroupGUIDList = string.Join(",", groupslist);
                WaypointEdit.LastUpdatedTicks = DateTime.UtcNow.Ticks;

                // Sent without a group id, unlike StopSharingGroup, which sends to the one group.
                UpdateSharing();
                LoadSharedGroups();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
            }
        }

        public void UpdateSharing()
        {
            App.LocationSharing.SendWaypointorRoute(WaypointEdit);
        }

    }
}
