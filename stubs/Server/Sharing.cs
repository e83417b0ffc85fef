// Stands in for the sharing websocket (WebServicesService, ws://host/ws): positions, chats, waypoints, routes, AIS and
// depth, relayed to the members of the sender's groups; chats and shared features stored and replayed on request.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BrideZaServer;

public class AisTarget
{
    public string Mmsi, Name = "";
    public double? Lat, Lng, Sog, Cog, Hdg;
    public long Ticks;
    public HashSet<string> Groups = new();
}

public class Sharing
{
    class Conn
    {
        public User User;
        public WebSocket Ws;
        public SemaphoreSlim Lock = new(1, 1);
        public Dictionary<string, string> Fragments = new();
    }

    readonly List<Conn> conns = new();

    public static void Map(WebApplication app, State s) => app.Map("/ws", new Sharing().Accept(s));

    Func<HttpContext, Task<IResult>> Accept(State s) => async (HttpContext c) =>
    {
        if (!c.WebSockets.IsWebSocketRequest)
            return Results.BadRequest("websocket only");
        if (string.IsNullOrEmpty(c.Request.Headers["x-api-key"]))
            return Results.StatusCode(403);
        var user = s.Authenticate(c.Request.Headers["Authentication"]);
        if (user == null)
            return Results.Unauthorized();
        var conn = new Conn { User = user, Ws = await c.WebSockets.AcceptWebSocketAsync() };
        lock (conns)
            conns.Add(conn);
        try
        {
            var buffer = new byte[16384];
            var text = new MemoryStream();
            while (conn.Ws.State == WebSocketState.Open)
            {
                var r = await conn.Ws.ReceiveAsync(buffer, c.RequestAborted);
                if (r.MessageType == WebSocketMessageType.Close)
                    break;
                text.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage)
                    continue;
                var message = Encoding.UTF8.GetString(text.ToArray());
                text.SetLength(0);
                try
                {
                    await Handle(s, conn, JsonNode.Parse(message) as JsonObject);
                }
                catch (Exception ex)
                {
                    await Send(conn, new JsonObject { ["MessageType"] = "Error", ["Msg"] = ex.Message }.ToJsonString());
                }
            }
            if (conn.Ws.State == WebSocketState.CloseReceived)
                await conn.Ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }
        catch (Exception)
        {
        }
        finally
        {
            lock (conns)
                conns.Remove(conn);
        }
        return Results.Empty;
    };

    static readonly string[] Known = { "Heartbeat", "GetLocations", "LocationRequest", "SendLocation", "ChatMessage", "GetLatestChats", "GetPreviousChats",
        "UploadWayPoint", "UploadRoute", "RequestWayPoints", "AIS", "DepthMessage" };

    /// <summary>The kind is the first known name among MessageType, msg and action (the app's models use all three).</summary>
    async Task Handle(State s, Conn conn, JsonObject m)
    {
        var kind = new[] { "MessageType", "msg", "action" }.Select(k => Text(m?[k])).FirstOrDefault(Known.Contains);
        var token = Text(m?["token"]) ?? Text(m?["Token"]);
        if (kind == null || (token != null && s.Authenticate(token)?.UserName != conn.User.UserName))
        {
            await Send(conn, new JsonObject { ["MessageType"] = "Error", ["Msg"] = kind == null ? "Unknown message" : "Unauthorized" }.ToJsonString());
            return;
        }
        m.Remove("token");
        m.Remove("Token");
        var u = conn.User;
        var outgoing = new List<(Conn, string)>();
        lock (s)
        {
            switch (kind)
            {
                case "Heartbeat":
                    outgoing.Add((conn, new JsonObject { ["MessageType"] = "Heartbeat", ["Msg"] = "Pong" }.ToJsonString()));
                    break;
                case "GetLocations":
                case "LocationRequest":
                    var mine = s.GroupsOf(u);
                    foreach (var other in s.Users.Values.Where(x => x != u && s.Locations.ContainsKey(x.UserName)))
                        if (s.GroupsOf(other, true).Intersect(mine).ToList() is { Count: > 0 } gs)
                            outgoing.Add((conn, Location(s, other, s.Locations[other.UserName], gs)));
                    foreach (var t in s.Ais.Values.Where(t => t.Lat != null))
                        if (t.Groups.Intersect(mine).ToList() is { Count: > 0 } gs)
                            outgoing.Add((conn, Ais(t, gs)));
                    break;
                case "SendLocation":
                    var info = m["LocationMessageInfo"]?.DeepClone().AsObject() ?? new JsonObject();
                    if (Text(m["Depth"]) is string depth)
                        s.Depths[u.UserName] = depth;
                    s.Locations[u.UserName] = info;
                    s.MoveTender(u, info);
                    outgoing.AddRange(Relay(s, conn, s.GroupsOf(u, true), gs => Location(s, u, info, gs)));
                    break;
                case "AIS":
                    if (Track(s, conn, m) is AisTarget target)
                        outgoing.AddRange(Relay(s, conn, target.Groups, gs => Ais(target, gs)));
                    break;
                case "DepthMessage":
                    s.Depths[u.UserName] = Math.Round((State.Num(m["Depth"]) ?? 0) + (State.Num(m["Offset"]) ?? 0), 2).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    (m["MessageType"], m["User"], m["UserGUID"], m["Vessel"]) = ("DepthMessage", u.UserName, u.GUID, u.Vessel);
                    outgoing.AddRange(Relay(s, conn, s.GroupsOf(u, true), gs => With(m, "GroupGUIDs", gs)));
                    break;
                case "ChatMessage":
                    var gid = Text(m["GroupGUID"]) ?? "";
                    if (!s.GroupsOf(u).Contains(gid))
                        throw new InvalidOperationException("Not a member of this group");
                    (m["User"], m["UserName"], m["Sent"]) = (u.GUID, u.UserName, true);
                    m["Vessel"] ??= u.Vessel;
                    if ((State.Num(m["SentTime"]) ?? 0) <= 0)
                        m["SentTime"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    var chats = s.Chats.TryGetValue(gid, out var l) ? l : s.Chats[gid] = new();
                    // A resent message (same GUID) is stored and relayed once.
                    if (chats.Any(x => Text(x["GUID"]) == Text(m["GUID"])))
                        break;
                    chats.Add(m.DeepClone().AsObject());
                    chats.Sort((a, b) => (State.Num(a["SentTime"]) ?? 0).CompareTo(State.Num(b["SentTime"]) ?? 0));
                    outgoing.AddRange(Relay(s, conn, new[] { gid }, gs => m.ToJsonString()));
                    break;
                case "GetLatestChats":
                case "GetPreviousChats":
                    var group = Text(m["GroupGUID"]) ?? "";
                    if (!s.GroupsOf(u).Contains(group))
                        throw new InvalidOperationException("Not a member of this group");
                    var before = kind == "GetPreviousChats" ? State.Num(m["StartKeyTime"]) ?? double.MaxValue : double.MaxValue;
                    var found = s.Chats.GetValueOrDefault(group, new()).Where(x => State.Num(x["SentTime"]) < before).TakeLast(25);
                    outgoing.Add((conn, new JsonObject
                    {
                        ["MessageType"] = "ChatMessageRequest", ["msg"] = kind, ["GroupGUID"] = group,
                        ["ChatMessages"] = new JsonArray(found.Select(x => x.DeepClone()).ToArray())
                    }.ToJsonString()));
                    break;
                case "UploadWayPoint":
                case "UploadRoute":
                    outgoing.AddRange(Share(s, conn, m));
                    break;
                case "RequestWayPoints":
                    var sent = new HashSet<string>();
                    foreach (var g in s.GroupsOf(u))
                        foreach (var (guid, feature) in s.Shared.GetValueOrDefault(g, new()))
                            if (sent.Add(guid))
                                outgoing.Add((conn, feature.ToJsonString()));
                    break;
            }
        }
        foreach (var (c, json) in outgoing)
            await Send(c, json);
    }

    /// <summary>
    /// UploadWayPoint / UploadRoute: stored for each of the sender's groups the feature names (a waypoint's
    /// GroupGUIDList, a route's SharedGroupsGUID), dropped from RemoveGroup, and relayed as TransferWayPoint.
    /// </summary>
    IEnumerable<(Conn, string)> Share(State s, Conn conn, JsonObject m)
    {
        var feature = (m["Waypoint"] ?? m["Route"]) as JsonObject;
        var guid = Text(feature?["GUID"]);
        if (guid == null)
            return Enumerable.Empty<(Conn, string)>();
        var named = m["Waypoint"] != null
            ? (Text(feature["GroupGUIDList"]) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : (feature["SharedGroupsGUID"] as JsonArray ?? new JsonArray()).Select(Text).ToArray();
        var mine = s.GroupsOf(conn.User);
        var remove = Text(m["RemoveGroup"]);
        var transfer = new JsonObject
        {
            ["MessageType"] = "TransferWayPoint", ["msg"] = "TransferWayPoint", ["RemoveGroup"] = remove ?? "",
            ["Waypoint"] = m["Waypoint"]?.DeepClone(), ["Route"] = m["Route"]?.DeepClone()
        };
        var groups = named.Intersect(mine).ToList();
        foreach (var g in groups.ToList())
        {
            var store = s.Shared.TryGetValue(g, out var d) ? d : s.Shared[g] = new();
            var old = (store.GetValueOrDefault(guid)?["Waypoint"] ?? store.GetValueOrDefault(guid)?["Route"]) as JsonObject;
            // Someone else's feature changes only where its owner allows group edits, and an older copy never wins.
            if (old != null && ((Text(old["OwnerGUID"]) != conn.User.GUID && old["AllowGroupEdits"]?.GetValue<bool>() != true)
                || State.Num(old["LastUpdatedTicks"]) > State.Num(feature["LastUpdatedTicks"])))
            {
                groups.Remove(g);
                continue;
            }
            store[guid] = transfer.DeepClone().AsObject();
            if (!s.Groups[g].SharedFeaturesGUIDs.Contains(guid))
                s.Groups[g].SharedFeaturesGUIDs.Add(guid);
        }
        if (remove != null && mine.Contains(remove) && s.Shared.GetValueOrDefault(remove)?.Remove(guid) == true)
        {
            s.Groups[remove].SharedFeaturesGUIDs.Remove(guid);
            groups.Add(remove);
        }
        return Relay(s, conn, groups, gs => transfer.ToJsonString());
    }

    /// <summary>An AIS report: the sender's decoded fields, else the AIVDM sentence in NMEAString decoded here.</summary>
    AisTarget Track(State s, Conn conn, JsonObject m)
    {
        string mmsi = Text(m["MMSI"]), name = Text(m["VesselName"]);
        double? lat = State.Num(m["Lat"]), lng = State.Num(m["Lng"]), sog = State.Num(m["Speed"]), cog = State.Num(m["Course"]), hdg = State.Num(m["Heading"]);
        var raw = Regex.Match(Text(m["NMEAString"]) ?? "", @"[!$]..VD[MO],(\d),(\d),(\d*),\w?,([^,]*),");
        if (string.IsNullOrEmpty(mmsi) && raw.Success)
        {
            var payload = raw.Groups[4].Value;
            if (raw.Groups[1].Value != "1")
            {
                var key = raw.Groups[3].Value;
                payload = conn.Fragments.GetValueOrDefault(key, "") + payload;
                if (raw.Groups[2].Value != raw.Groups[1].Value)
                {
                    conn.Fragments[key] = payload;
                    return null;
                }
                conn.Fragments.Remove(key);
            }
            (mmsi, name, lat, lng, sog, cog, hdg) = AisDecode(payload);
        }
        if (string.IsNullOrEmpty(mmsi))
            return null;
        var t = s.Ais.TryGetValue(mmsi, out var x) ? x : s.Ais[mmsi] = new AisTarget { Mmsi = mmsi };
        t.Groups.UnionWith(s.GroupsOf(conn.User, true));
        if (!string.IsNullOrEmpty(name))
            t.Name = name;
        if (lat == null || lng == null)
            return null;
        (t.Lat, t.Lng, t.Sog, t.Cog, t.Hdg, t.Ticks) = (lat, lng, sog, cog, hdg, DateTime.UtcNow.Ticks);
        return t;
    }

    /// <summary>Decodes the six-bit AIS payload: positions from types 1-3 and 18, names from types 5 and 24.</summary>
    static (string, string, double?, double?, double?, double?, double?) AisDecode(string payload)
    {
        var bits = string.Concat(payload.Select(ch => Convert.ToString(ch - 48 > 40 ? ch - 56 : ch - 48, 2).PadLeft(6, '0')));
        long U(int start, int len) => start + len <= bits.Length ? Convert.ToInt64(bits.Substring(start, len), 2) : 0;
        long I(int start, int len) => U(start, len) - (U(start, 1) == 1 ? 1L << len : 0);
        string T(int start, int chars) => new string(Enumerable.Range(0, chars).Select(i => U(start + 6 * i, 6)).Select(v => (char)(v < 32 ? v + 64 : v)).ToArray()).Trim('@', ' ');
        double? Deg(long v, long missing) => v == missing ? null : v / 600000.0;
        double? Hdg(long v) => v == 511 ? null : v;
        var type = U(0, 6);
        var mmsi = U(8, 30).ToString();
        return type switch
        {
            >= 1 and <= 3 => (mmsi, null, Deg(I(89, 27), 91 * 600000), Deg(I(61, 28), 181 * 600000), U(50, 10) / 10.0, U(116, 12) / 10.0, Hdg(U(128, 9))),
            18 => (mmsi, null, Deg(I(85, 27), 91 * 600000), Deg(I(57, 28), 181 * 600000), U(46, 10) / 10.0, U(112, 12) / 10.0, Hdg(U(124, 9))),
            5 => (mmsi, T(112, 20), null, null, null, null, null),
            24 when U(38, 2) == 0 => (mmsi, T(40, 20), null, null, null, null, null),
            _ => (mmsi, null, null, null, null, null, null)
        };
    }

    static string Location(State s, User u, JsonObject info, List<string> groups) => new JsonObject
    {
        ["MessageType"] = "LocationResponseMessage", ["LocationType"] = "UserLocation", ["User"] = u.UserName, ["Vessel"] = u.Vessel,
        ["UserGUID"] = u.GUID, ["Depth"] = s.Depths.GetValueOrDefault(u.UserName), ["GroupGUIDs"] = new JsonArray(groups.Select(g => (JsonNode)g).ToArray()),
        ["LocationMessageInfo"] = info.DeepClone()
    }.ToJsonString();

    static string Ais(AisTarget t, List<string> groups)
    {
        string F(double? v) => v?.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture) ?? "";
        return new JsonObject
        {
            ["MessageType"] = "LocationResponseMessage", ["LocationType"] = "AIS_Update", ["MMSI"] = t.Mmsi, ["User"] = t.Name, ["Vessel"] = t.Name,
            ["UserGUID"] = "AIS-" + t.Mmsi, ["IconName"] = "AIS", ["GroupGUIDs"] = new JsonArray(groups.Select(g => (JsonNode)g).ToArray()),
            ["LocationMessageInfo"] = new JsonObject
            {
                ["Lat"] = F(t.Lat), ["Lng"] = F(t.Lng), ["Spd"] = F(t.Sog), ["Hdg"] = F(t.Hdg ?? t.Cog), ["UpdatedTime"] = t.Ticks.ToString()
            }
        }.ToJsonString();
    }

    static string With(JsonObject m, string key, List<string> groups)
    {
        var copy = m.DeepClone().AsObject();
        copy[key] = new JsonArray(groups.Select(g => (JsonNode)g).ToArray());
        return copy.ToJsonString();
    }

    /// <summary>One message per other connection whose user has accepted any of the groups, built for those groups.</summary>
    IEnumerable<(Conn, string)> Relay(State s, Conn from, IEnumerable<string> groups, Func<List<string>, string> build)
    {
        List<Conn> all;
        lock (conns)
            all = conns.Where(c => c != from).ToList();
        var list = groups.ToList();
        foreach (var c in all)
            if (s.GroupsOf(c.User).Intersect(list).ToList() is { Count: > 0 } gs)
                yield return (c, build(gs));
    }

    static async Task Send(Conn c, string json)
    {
        await c.Lock.WaitAsync();
        try
        {
            if (c.Ws.State == WebSocketState.Open)
                await c.Ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception)
        {
        }
        finally
        {
            c.Lock.Release();
        }
    }

    static string Text(JsonNode n) => n is JsonValue v && v.TryGetValue<string>(out var str) ? str : n is JsonValue ? n.ToJsonString() : null;
}
