/*
 * Fetches waypoints from the datastore, stamps each with its distance from App.CurrentPosition,
 * and publishes them sorted nearest first, with IsBusy set for the duration of the load.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using BrideZa.Models;

namespace BrideZa.ViewModels
{
    /// <summary>
    /// The user's waypoints, nearest first, with their distance from the current position.
    /// </summary>
    public class ViewWaypointsViewModel : BaseViewModel
    {
        ObservableCollection<Waypoint> waypoints = new ObservableCollection<Waypoint>();
        public ObservableCollection<Waypoint> Waypoints
        {
            get { return waypoints; }
            set { SetProperty(ref waypoints, value); }
        }

        public ViewWaypointsViewModel()
        {
            Title = "Waypoints";
        }

        public async void LoadWaypoints()
        {
            try
            {
                IsBusy = true;
                // ToList materialises the result once, so the distances set in the loop are on the
                // same objects that are sorted afterwards.
                var list = (await SqlDataStore.GetWaypoints(false)).ToList();
                foreach (var waypoint in list)
                {
                    // Distance in nautical miles, as the routes page shows it.
                    waypoint.Distance = App.LocationSharing.GetDistanceFromDevice(App.CurrentPosition, waypoint.Lat, waypoint.Lng).NauticalMiles;
                }
                Waypoints = new ObservableCollection<Waypoint>(list.OrderBy(w => w.Distance));
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs whether the load succeeds or throws, so a failed load does not leave the
                // busy flag set.
                IsBusy = false;
            }
        }
    }
}
