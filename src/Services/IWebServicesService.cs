/*
 * Declares a client WebSocket link to the app's web services, covering connecting, outgoing
 * location, chat, waypoint, route, AIS and depth messages, catch-up checks, and events for
 * received chat, location and waypoint messages.
 */
namespace BrideZa.Services;

public interface IWebServicesService
{
    public System.Net.WebSockets.ClientWebSocket client { get; }
    public CancellationTokenSource cts { get; }
    /// <summary>
    /// Unlike the read-only cts, this token source has a setter, so callers can replace it.
    /// </summary>
    public CancellationTokenSource LocationSharingCTS { get; set; }
    public bool PushedSignIn { get; set; }
    public Task<bool> ConnectToWebServices();
    public Task DisconnectWebSocket();
    public void StartWebSocketConnection();
    /// <summary>
    /// Both flags default to false; this bool is the only outcome a send reports, since the other
    /// Send members are void.
    /// </summary>
    public Task<bool> SendMessageAsync(string message, Boolean recursiveCount = false, Boolean highPriority = false);
    public void SendShareLocation();
    public void SendChatMessage(BrideZa.Models.ChatMessage msg);
    public void SendWaypointorRoute(Models.Waypoint waypoint = null, Models.Route route = null, string removeGroup="");
    public void SendAISMessage(Models.NMEAMessage msg);
    public void SendDepth(Models.DepthMessage msg);
    public void CheckForMissedLocations();

    public void CheckForWaypointUpdates();
    public void CheckForUnsentMessages();

    public void CheckForChatMessages();


    public event EventHandler<Models.ChatMessageEvent> ChatMessageEventHandler;

    public event EventHandler<LocationMsgReceivedEventHandler> OnLocationMessageReceived;

    public event EventHandler<WaypointsMsgReceivedEventHandler> OnWaypointRouteReceived;


    


}
