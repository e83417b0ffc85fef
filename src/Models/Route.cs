using SQLite;
using SQLiteNetExtensions.Attributes;

namespace BrideZa.Models
{
    /// <summary>
    /// A Route object, will be used to create point to point navigation for the app
    /// </summary>
    public class Route()
    {
        /// <summary>
        /// Local primary key
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int LocalId { get; set; }

        /// <summary>
        /// Name of the route
        /// </summary>
        [MaxLength(64)]
        public string Name { get; set; }

        /// <summary>
        /// District - used to organise the object into zones
        /// </summary>
        [MaxLength(64)]
        public string District { get; set; }

        /// <summary>
        /// Description of the route
        /// </summary>
        [MaxLength(1028)]
        public string Description { get; set; }
        
        /// <summary>
        /// locations
        /// </summary>
        public double Lat { get; set; }
        
        /// <summary>
        /// locations
        /// </summary>
        public double Lng { get; set; }
        
        /// <summary>
        /// Linked GUIDs in order for each waypoint (New LogEntry Model)
        /// </summary>
        [TextBlob("WaypointsBlob")]
        public List<string> Waypoints { get; set; } = new List<string>();
        /// <summary>
        /// The list is stored in the database as this serialized text, not as separate rows.
        /// </summary>
        public string WaypointsBlob { get; set; } = "";  // Stored in DB
        
        /// <summary>
        /// tags - to easy search
        /// </summary>
        [MaxLength(255)]
        public string Tags { get; set; }
        
        /// <summary>
        /// if the route is "enabled" aka shown on the map
        /// </summary>
        public bool LoadOnMap { get; set; } = true;

        /// <summary>
        /// GUID for persistent propery
        /// </summary>
        [MaxLength(64)]
        public string GUID { get; set; } = System.Guid.NewGuid().ToString();
        
        /// <summary>
        /// Color code for line to map markup
        /// </summary>
        public string ColorLine { get; set; }="Black";

        /// <summary>
        /// If shared
        /// </summary>
        public bool Shared { get; set; } = false; 
        
        /// <summary>
        /// GUID for the user that made the route
        /// </summary>
        [MaxLength(255)]
        public string OwnerGUID { get; set; } = "";
        
        /// <summary>
        /// For sharing to cloud groups
        /// </summary>
        [TextBlob("SharedGroupsGUIDBlob")]
        public List<string> SharedGroupsGUID { get; set; } = new List<string>();
        /// <summary>
        /// The list is stored in the database as this serialized text, not as separate rows.
        /// </summary>
        public string SharedGroupsGUIDBlob { get; set; } = "";  // Stored in DB
        
        /// <summary>
        /// For sharing - allow group members to edit 
        /// </summary>
        public bool AllowGroupEdits { get; set; } = false;

        /// <summary>
        /// Function to check if the route has indentical settings to another check, not foolproof
        /// </summary>
        /// <param name="route"></param>
        /// <returns></returns>
        public bool CheckIfEqual(Route route)
        {
            // Compares content fields only. LocalId, GUID, LoadOnMap, ColorLine, Shared and
            // LastUpdatedTicks are ignored, and waypoint order matters. A null route, or a null
            // list on either side, throws.
            if (Name != route.Name ||
                Description != route.Description ||
                Lat != route.Lat ||
                Lng != route.Lng ||
                OwnerGUID != route.OwnerGUID ||
                !Waypoints.SequenceEqual(route.Waypoints) ||
                !SharedGroupsGUID.SequenceEqual(route.SharedGroupsGUID) ||
                AllowGroupEdits != route.AllowGroupEdits ||
                District != route.District ||
                AllowGroupReShare != route.AllowGroupReShare ||
                Tags != route.Tags )
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// For sharing - allow group members to re-share
        /// </summary>
        public bool AllowGroupReShare { get; set; } = false;
        
        /// <summary>
        /// Timestamp for update detection on cloud server
        /// </summary>
        public long LastUpdatedTicks { get; set; } = 0;
    }
}
