// Stands in for the account API (AccountWebServices: /groups/..., /freight/scannedItem, /fleetservice): users read
// from the sign-in stand-in's token, groups with invites and membership, fleets, tenders and freight scans.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrideZaServer;

/// <summary>
/// Keeps users, groups, fleets, tenders and freight in memory in one State, loaded from the data
/// folder's fleet.json, and answers the account routes that Accounts.Map registers. Every route
/// goes through Call, which turns the request away without a non-empty x-api-key header, reads the
/// user from the token header's payload (creating a user on first sight), parses the text body as
/// JSON and runs the handler while holding a lock on State. Group membership is a roster of names
/// with Pending and Sharing flags: an invite adds a pending entry, accepting clears Pending and
/// turns Sharing on, and leaving may hand the group to another member or remove it.
/// </summary>
public class User
{
    public string UserName { get; set; }
    public string GUID { get; set; }
    public string Email { get; set; } = "";
    public string Vessel { get; set; } = "N/A";
    public string UserType { get; set; } = "MyUser";
    public bool ProcessorEnabled { get; set; }
    public string ProcessorGuid { get; set; } = "";
    public string SubscriptionType { get; set; } = "None";
}

public class Membership
{
    public string User { get; set; }
    public bool Pending { get; set; }
    public bool Sharing { get; set; }
}

public class GroupRecord
{
    public string GUID { get; set; }
    public string GroupName { get; set; }
    public string Description { get; set; }
    public string Owner { get; set; }
    public bool Public { get; set; }
    public bool AllowMemberInvite { get; set; }
    public string IconLocation { get; set; }
    public string HexColor { get; set; } = "808080";
    public List<string> SharedFeaturesGUIDs { get; set; } = new();
    public List<string> TenderGuidsList { get; set; } = new();
    [System.Text.Json.Serialization.JsonIgnore]
    public List<Membership> Roster { get; set; } = new();
}

/// <summary>
/// Everything the servers keep while they run; lock the instance to read or change it.
/// </summary>
public class State
{
    public Dictionary<string, User> Users = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, GroupRecord> Groups = new();
    public List<Dictionary<string, string>> Feedback = new();
    public JsonArray Processors, Tenders;
    public Dictionary<string, JsonObject> Freight = new();
    // Sharing: last position and depth per user, AIS targets, chats and shared features per group.
    public Dictionary<string, JsonObject> Locations = new();
    public Dictionary<string, string> Depths = new();
    public Dictionary<string, AisTarget> Ais = new();
    public Dictionary<string, List<JsonObject>> Chats = new();
    public Dictionary<string, Dictionary<string, JsonObject>> Shared = new();

    public State(string dataDir)
    {
        var fleet = JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, "fleet.json")));
        Processors = fleet["Processors"].AsArray();
        Tenders = fleet["Tenders"].AsArray();
        foreach (var f in fleet["Freight"].AsArray())
            Freight[(string)f["ShippingID"]] = f.DeepClone().AsObject();
    }

    /// <summary>
    /// Reads the user from a token `base64url(header).base64url(payload).`; null when malformed or expired.
    /// A user seen for the first time is created.
    /// </summary>
    public User Authenticate(string token)
    {
        try
        {
            var p = token.Split('.')[1].Replace('-', '+').Replace('_', '/');
            using var doc = JsonDocument.Parse(Convert.FromBase64String(p.PadRight(p.Length + (4 - p.Length % 4) % 4, '=')));
            var r = doc.RootElement;
            if (r.TryGetProperty("exp", out var exp) && exp.GetInt64() < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                return null;
            var name = r.GetProperty("cognito:username").GetString();
            if (string.IsNullOrEmpty(name))
                return null;
            lock (this)
            {
                if (!Users.TryGetValue(name, out var u))
                    Users[name] = u = new User { UserName = name, GUID = Str(r, "sub") ?? name, Email = Str(r, "email") ?? "" };
                return u;
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    public Membership Member(GroupRecord g, User u) => g?.Roster.Find(m => m.User.Equals(u.UserName, StringComparison.OrdinalIgnoreCase));

    /// <summary>Groups the user has accepted; with sharing, only those the user shares its position with.</summary>
    public List<string> GroupsOf(User u, bool sharing = false) =>
        Groups.Values.Where(g => Member(g, u) is { Pending: false } m && (!sharing || m.Sharing)).Select(g => g.GUID).ToList();

    /// <summary>The group as the app's Group model reads it, seen by viewer.</summary>
    public object View(GroupRecord g, User viewer) => new
    {
        g.GUID, g.GroupName, g.Description, g.Owner, g.Public, g.AllowMemberInvite, g.IconLocation, g.HexColor,
        SharingLocation = Member(g, viewer)?.Sharing ?? false,
        MemberCount = g.Roster.Count(m => !m.Pending),
        Members = g.Roster.Where(m => Users.ContainsKey(m.User)).Select(m => Users[m.User]).Select(u => new
        {
            u.UserName, u.GUID, u.Vessel, UserPending = Member(g, u).Pending, SharingLocation = Member(g, u).Sharing, UserType = "GroupMember"
        }),
        g.SharedFeaturesGUIDs, g.TenderGuidsList
    };

    public IResult GetUser(User u) => Results.Json(new
    {
        MyUser = u,
        PendingGroups = Groups.Values.Where(g => Member(g, u) is { Pending: true }).Select(g => View(g, u)),
        ConfirmedGroups = Groups.Values.Where(g => Member(g, u) is { Pending: false }).Select(g => View(g, u))
    });

    /// <summary>create_group: a new group owned by the caller, or the owner's edit of an existing one.</summary>
    public IResult SaveGroup(User u, JsonElement body)
    {
        var g = body.ValueKind == JsonValueKind.Object ? body.Deserialize<GroupRecord>(ServerApp.Read) : null;
        if (string.IsNullOrEmpty(g?.GUID))
            return Msg(400, "Group GUID missing");
        if (Groups.TryGetValue(g.GUID, out var old))
        {
            if (old.Owner != u.GUID)
                return Msg(403, "Only the owner can change this group");
            (g.Owner, g.Roster) = (old.Owner, old.Roster);
        }
        else
        {
            (g.Owner, g.Roster) = (u.GUID, new() { new Membership { User = u.UserName, Sharing = true } });
        }
        Groups[g.GUID] = g;
        // Members the app lists that the server knows and the group lacks are invited.
        if (body.TryGetProperty("Members", out var members) && members.ValueKind == JsonValueKind.Array)
            foreach (var m in members.EnumerateArray())
                if (Users.Values.FirstOrDefault(x => x.GUID == Str(m, "GUID") || x.UserName == Str(m, "UserName")) is User t && Member(g, t) == null)
                    g.Roster.Add(new Membership { User = t.UserName, Pending = true });
        return Results.Json(View(g, u));
    }

    public IResult Manage(User u, string action, JsonElement b)
    {
        var g = Str(b, "group") is string id ? Groups.GetValueOrDefault(id) : null;
        var m = Member(g, u);
        switch (action)
        {
            case "GetMyUser":
                return GetUser(u);
            case "SaveMyUser":
                u.Vessel = Str(b, "vessel") ?? u.Vessel;
                return Msg(200, "User saved");
            case "DeleteMyUser":
                if (Str(b, "user") != u.GUID)
                    return Msg(403, "Only your own user can be deleted");
                foreach (var x in Groups.Values.ToList())
                    if (Member(x, u) != null)
                        Leave(x, u);
                Users.Remove(u.UserName);
                Locations.Remove(u.UserName);
                return Msg(200, "User deleted");
            case "InviteMember":
                if (g == null)
                    return Msg(404, "Group not found");
                if (m is not { Pending: false } || (g.Owner != u.GUID && !g.AllowMemberInvite))
                    return Msg(403, "You may not invite members to this group");
                var name = Str(b, "Member") ?? "";
                var t = Users.Values.FirstOrDefault(x => x.UserName.Equals(name, StringComparison.OrdinalIgnoreCase) || x.Email.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (t == null)
                    return Results.Text($"No user named {name}", statusCode: 404);
                if (Member(g, t) != null)
                    return Results.Text($"{t.UserName} is already in {g.GroupName}", statusCode: 409);
                g.Roster.Add(new Membership { User = t.UserName, Pending = true });
                return Results.Text($"{t.UserName} invited to {g.GroupName}");
            case "AcceptGroup":
            case "RejectGroup":
                if (m is not { Pending: true })
                    return Msg(404, "No invitation to this group");
                if (action == "AcceptGroup")
                    (m.Pending, m.Sharing) = (false, true);
                else
                    g.Roster.Remove(m);
                return Msg(200, action == "AcceptGroup" ? "Joined " + g.GroupName : "Invitation rejected");
            case "LeaveGroup":
                if (m == null)
                    return Msg(404, "Not a member of this group");
                Leave(g, u);
                return Msg(200, "Left " + g.GroupName);
            case "ConfigureGroupSharing":
                var list = b.ValueKind == JsonValueKind.Object && b.TryGetProperty("groups", out var a) && a.ValueKind == JsonValueKind.Array
                    ? a.EnumerateArray().Select(x => x.GetString()).ToList() : new List<string>();
                foreach (var x in Groups.Values)
                    if (Member(x, u) is { Pending: false } mm)
                        mm.Sharing = list.Contains(x.GUID);
                return Msg(200, "Sharing updated");
            default:
                // The fleet actions carry {"fleetGUID", "fleetEnabled": "True"/"False"}.
                if (Str(b, "fleetGUID") is string fleet)
                {
                    if (!Processors.Any(p => (string)p["GUID"] == fleet))
                        return Msg(404, "Fleet not found");
                    u.ProcessorEnabled = string.Equals(Str(b, "fleetEnabled"), "true", StringComparison.OrdinalIgnoreCase);
                    u.ProcessorGuid = u.ProcessorEnabled ? fleet : "";
                    return Msg(200, u.ProcessorEnabled ? "Fleet joined" : "Fleet left");
                }
                return Msg(400, $"Unknown action {action}");
        }
    }

    /// <summary>Removes the user; an owner hands the group to the next confirmed member, and an empty group goes.</summary>
    void Leave(GroupRecord g, User u)
    {
        g.Roster.Remove(Member(g, u));
        if (g.Owner != u.GUID)
            return;
        var next = g.Roster.Find(x => !x.Pending && Users.ContainsKey(x.User));
        if (next != null)
            g.Owner = Users[next.User].GUID;
        else
            Groups.Remove(g.GUID);
    }

    /// <summary>fleetservice getTenders: all processors; tenders shown publicly or to the caller's fleet.</summary>
    public IResult GetTenders(User u)
    {
        var tenders = Tenders.Select(t => t.DeepClone().AsObject())
            .Where(t => (bool)t["publicLocation"] || (u.ProcessorEnabled && (string)t["processorGUID"] == u.ProcessorGuid)).ToList();
        foreach (var d in tenders.Select(t => t["deliveries"]).Where(d => d != null && (int)d["capacity"] > 0))
            d["fillPercent"] = Math.Round(100.0 * (int)d["totalPounts"] / (int)d["capacity"], 1);
        return Results.Json(new { Processors, Tenders = tenders });
    }

    /// <summary>A tender whose UserGUID is the sender follows that user's shared position.</summary>
    public void MoveTender(User u, JsonNode info)
    {
        foreach (var t in Tenders.Where(t => (string)t["UserGUID"] == u.GUID))
        {
            (t["lat"], t["lng"]) = (Num(info?["Lat"]), Num(info?["Lng"]));
            (t["spd"], t["hdg"], t["locationTime"]) = ((string)info?["Spd"], (string)info?["Hdg"], DateTime.UtcNow.ToString("o"));
        }
    }

    /// <summary>freight/scannedItem: looks a package up; with lat and lng, records the scan first.</summary>
    public IResult Scan(User u, IQueryCollection q)
    {
        if (!Freight.TryGetValue(q["id"].ToString(), out var f))
            return Msg(404, "Freight not found");
        if (q.ContainsKey("lat") || q.ContainsKey("lng"))
        {
            if (Num(q["lat"].ToString()) is not double lat || Num(q["lng"].ToString()) is not double lng)
                return Msg(400, "lat and lng must be numbers");
            var now = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            f["pkg_location"] = new JsonObject { ["lat"] = lat.ToString(CultureInfo.InvariantCulture), ["lng"] = lng.ToString(CultureInfo.InvariantCulture) };
            f["currentLocation"] = FormattableString.Invariant($"{lat:0.#####}, {lng:0.#####}");
            f["lastUpdatedUser"] = q.ContainsKey("user") ? q["user"].ToString() : u.UserName;
            (f["vesselName"], f["lastUpdatedDateTime"], f["updatedTime"]) = (u.Vessel, now, now);
        }
        return Results.Text(f.ToJsonString(), "application/json");
    }

    public static string Str(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object)
            return null;
        foreach (var p in e.EnumerateObject())
            if (p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                return p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.ToString();
        return null;
    }

    /// <summary>A number from JSON or text in either decimal separator; null if none.</summary>
    public static double? Num(object v) =>
        double.TryParse((v is JsonNode n ? n.ToString() : v as string)?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    public static IResult Msg(int status, string message) => Results.Json(new { message }, statusCode: status);
}

public static class Accounts
{
    public static void Map(WebApplication app, State s)
    {
        app.MapMethods("/groups/managemembers", new[] { "GET", "PUT", "POST" }, (HttpContext c, string action) => Call(c, s, (u, b) => s.Manage(u, action, b)));
        app.MapPost("/groups/create_group", (Delegate)((HttpContext c) => Call(c, s, s.SaveGroup)));
        app.MapGet("/groups/get_group", (HttpContext c, string group) => Call(c, s, (u, b) =>
        {
            var g = s.Groups.GetValueOrDefault(group ?? "");
            return g == null ? State.Msg(404, "Group not found") : s.Member(g, u) == null ? State.Msg(403, "Not a member of this group") : Results.Json(s.View(g, u));
        }));
        app.MapGet("/freight/scannedItem", (Delegate)((HttpContext c) => Call(c, s, (u, b) => s.Scan(u, c.Request.Query))));
        app.MapGet("/fleetservice", (HttpContext c, string action) => Call(c, s, (u, b) =>
            action == "getTenders" ? s.GetTenders(u) : State.Msg(400, "Unknown action")));
    }

    /// <summary>Checks the API key and the `token` header, reads the JSON body (sent as text), then runs f under the lock.</summary>
    static async Task<IResult> Call(HttpContext c, State s, Func<User, JsonElement, IResult> f)
    {
        if (string.IsNullOrEmpty(c.Request.Headers["x-api-key"]))
            return State.Msg(403, "Forbidden");
        var u = s.Authenticate(c.Request.Headers["token"]);
        if (u == null)
            return State.Msg(401, "Unauthorized");
        var text = await new StreamReader(c.Request.Body, Encoding.UTF8).ReadToEndAsync();
        JsonElement body = default;
        try
        {
            if (!string.IsNullOrWhiteSpace(text))
                body = JsonDocument.Parse(text).RootElement;
        }
        catch (JsonException)
        {
            return State.Msg(400, "Body is not JSON");
        }
        lock (s)
            return f(u, body);
    }
}
