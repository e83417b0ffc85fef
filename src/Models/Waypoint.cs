using SQLite;

namespace BrideZa.Models
{
    /// <summary>
    /// A map waypoint, made by the user or by the app ("SystemCreated"), and shared with groups
    /// </summary>
    public class Waypoint
    {
        /// <summary>
        /// Local primary key; 0 means not stored yet
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int LocalId { get; set; }

        [MaxLength(64)]
        public string GUID { get; set; } = Guid.NewGuid().ToString();
        [MaxLength(64)]
        public string Name { get; set; } = "";
        [MaxLength(1028)]
        public string Description { get; set; } = "";
        [MaxLength(255)]
        public string Tags { get; set; } = "";
        [MaxLength(255)]
        public string IconSource { get; set; } = "";

        public double Lat { get; set; }
        public double Lng { get; set; }
        public float Rotation { get; set; }

        /// <summary>
        /// "UserCreated", or "SystemCreated" for waypoints the app manages
        /// </summary>
        [MaxLength(64)]
        public string WayPointType { get; set; } = "UserCreated";

        /// <summary>
        /// Extra zoom added to the system waypoint zoom level for this waypoint
        /// </summary>
        public double VisibleZoomEdit { get; set; }

        [MaxLength(255)]
        public string OwnerGUID { get; set; }

        /// <summary>
        /// Comma separated GUIDs of the groups it is shared with
        /// </summary>
        public string GroupGUIDList { get; set; } = "";
        public bool AllowGroupEdits { get; set; }
        public bool AllowGroupReShare { get; set; }
        public bool LoadOnMap { get; set; } = true;
        public bool Shared { get; set; }

        /// <summary>
        /// Timestamp for update detection on cloud server
        /// </summary>
        public long LastUpdatedTicks { get; set; }

        /// <summary>
        /// Distance from the device, filled for display only
        /// </summary>
        [Ignore]
        public double Distance { get; set; }

        /// <summary>
        /// Position in a route, filled for display only
        /// </summary>
        [Ignore]
        public int Order { get; set; }

        /// <summary>
        /// Compares the shared content fields; LocalId, LoadOnMap, Shared and LastUpdatedTicks are
        /// not compared
        /// </summary>
        public bool CheckIfEqual(Waypoint waypoint)
        {
            return GUID == waypoint.GUID &&
                Name == waypoint.Name &&
                Description == waypoint.Description &&
                Tags == waypoint.Tags &&
                IconSource == waypoint.IconSource &&
                Lat == waypoint.Lat &&
                Lng == waypoint.Lng &&
                Rotation == waypoint.Rotation &&
                WayPointType == waypoint.WayPointType &&
                OwnerGUID == waypoint.OwnerGUID &&
                GroupGUIDList == waypoint.GroupGUIDList &&
                AllowGroupEdits == waypoint.AllowGroupEdits &&
                AllowGroupReShare == waypoint.AllowGroupReShare;
        }
    }
}
