using SQLite;

namespace BrideZa.Models
{
    /// <summary>
    /// Base of the messages sent over the sharing websocket. Property names are the wire names
    /// (System.Text.Json); the server routes each message on its MessageType (or action / msg).
    /// </summary>
    public class WebSocketMessage
    {
    }

    /// <summary>
    /// A group chat message or an announcement; stored locally and sent over the websocket
    /// </summary>
    public class ChatMessage : WebSocketMessage
    {
        [PrimaryKey, AutoIncrement]
        public int localID { get; set; }

        [MaxLength(64)]
        public string GUID { get; set; } = Guid.NewGuid().ToString();
        [MaxLength(64)]
        public string GroupGUID { get; set; } = "";
        public string GroupName { get; set; } = "";
        /// <summary>
        /// The sender's user sub
        /// </summary>
        public string User { get; set; } = "";
        public string UserName { get; set; } = "";
        public string Vessel { get; set; } = "";

        public string MessageString { get; set; } = "";
        public string MessageData { get; set; } = "";
        public string Tags { get; set; } = "";

        /// <summary>
        /// "ChatMessage" or "announcement"
        /// </summary>
        public string MessageType { get; set; } = "ChatMessage";
        /// <summary>
        /// "text", "announcement", anything else is media
        /// </summary>
        public string MessageContentType { get; set; } = "text";

        /// <summary>
        /// Unix milliseconds, UTC
        /// </summary>
        public long SentTime { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        public bool Sent { get; set; }

        /// <summary>
        /// Where the attached file (announcement document or media) is kept
        /// </summary>
        public string S3Bucket { get; set; } = "";
        public string S3FileNameKey { get; set; } = "";

        public string token { get; set; } = "";
        public string LocationInfoBlob { get; set; } = "";
    }

    /// <summary>
    /// Raised for each chat message received
    /// </summary>
    public class ChatMessageEvent : EventArgs
    {
        public ChatMessage message;

        public ChatMessageEvent(ChatMessage message)
        {
            this.message = message;
        }
    }

    /// <summary>
    /// Asks the server for a group's chats ("GetLatestChats", or "GetPreviousChats" before
    /// StartKeyTime); the answer comes back as the same type carrying ChatMessages
    /// </summary>
    public class ChatMessageRequest : WebSocketMessage
    {
        public string MessageType { get; set; } = "ChatMessageRequest";
        public string GroupGUID { get; set; }
        public string token { get; set; }
        public string msg { get; set; }
        public long StartKeyTime { get; set; }
        public List<ChatMessage> ChatMessages { get; set; }
    }

    /// <summary>
    /// A position, sent as "SendLocation" and received as "LocationResponseMessage"
    /// </summary>
    public class LocationResponseMessage : WebSocketMessage
    {
        public string MessageType { get; set; } = "LocationResponseMessage";
        public string token { get; set; }
        /// <summary>
        /// "UserLocation" or "AIS_Update"
        /// </summary>
        public string LocationType { get; set; } = "UserLocation";
        public string User { get; set; }
        public string Vessel { get; set; }
        public string UserGUID { get; set; }
        public string Depth { get; set; }
        public string MMSI { get; set; }
        public string IconName { get; set; }
        public List<string> GroupGUIDs { get; set; } = new List<string>();
        public LocationMessageInfo LocationMessageInfo { get; set; }
        public string Lat { get; set; }
        public string Lon { get; set; }
        public string Class { get; set; }
        public string NavStatus { get; set; }
        public string Speed { get; set; }
        public string COG { get; set; }
        public string Timestamp { get; set; }
        public DateTime Updated { get; set; }
        public LocationPin Pin { get; set; }
    }

    /// <summary>
    /// How a shared position is shown on the map
    /// </summary>
    public class LocationPin
    {
        public string Tag { get; set; }
        public string Title { get; set; }
        public DateTime DateTimeUpdated { get; set; }
        public float? Bearing { get; set; }

        /// <summary>
        /// Shared positions carry no street-view level or man-overboard state here, so both answer false
        /// </summary>
        public bool IsStreetView(int level) => false;
        public bool IsInMOB() => false;
    }

    /// <summary>
    /// Position values as text; UpdatedTime is UTC ticks
    /// </summary>
    public class LocationMessageInfo
    {
        public string Lat { get; set; }
        public string Lng { get; set; }
        public string Alt { get; set; }
        public string Spd { get; set; }
        public string Hdg { get; set; }
        public string Compass { get; set; }
        public string Dest { get; set; }
        public string UpdatedTime { get; set; }
        public string GuID { get; set; }
        public string None { get; set; }
        public string Online { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public DateTime Updated { get; set; }
    }

    /// <summary>
    /// Asks the server for the latest positions of the user's groups
    /// </summary>
    public class LocationRequestMessage : WebSocketMessage
    {
        public string MessageType { get; set; } = "GetLocations";
        public string token { get; set; }
    }

    /// <summary>
    /// Asks the server for the waypoints and routes shared with the user's groups
    /// </summary>
    public class RequestWayPoints : WebSocketMessage
    {
        public string MessageType { get; set; } = "RequestWayPoints";
        public string token { get; set; }
    }

    /// <summary>
    /// A shared waypoint or route ("UploadWayPoint" / "UploadRoute"), received as "TransferWayPoint"
    /// </summary>
    public class TransferWayPoint : WebSocketMessage
    {
        public string MessageType { get; set; } = "TransferWayPoint";
        public string msg { get; set; }
        public string RemoveGroup { get; set; } = "";
        public string token { get; set; }
        public Waypoint Waypoint { get; set; }
        public Route Route { get; set; }
    }

    /// <summary>
    /// A depth sounding with its position; Timestamp is UTC ticks
    /// </summary>
    public class DepthMessage : WebSocketMessage
    {
        public string MessageType { get; set; } = "DepthMessage";
        public string action { get; set; } = "DepthMessage";
        public string msg { get; set; } = "DepthMessage";
        public string token { get; set; }
        public double Depth { get; set; }
        public double Offset { get; set; }
        public double Lat { get; set; }
        public double Lng { get; set; }
        public double Speed { get; set; }
        public long Timestamp { get; set; }
    }
}
