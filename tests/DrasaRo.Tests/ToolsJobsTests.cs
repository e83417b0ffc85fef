using System.Reflection;
using System.Text.Json;
using Amazon;
using Amazon.CognitoIdentityProvider;
using Amazon.Extensions.CognitoAuthentication;
using BrideZa;
using BrideZa.ViewModels.ModalViewModels.AccountManagementViewModels;
using BrideZa.Views;
using BrideZa.Views.Modals.AccountManagement;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Storage;

namespace DrasaRo.Tests;

/// <summary>Jobs of the Tools tab; the second user is played by the test through the Cognito stand-in and stubs/Server.</summary>
[Collection("app")]
public class ToolsJobsTests(AppFixture app)
{
    BrideZaServer.State State => app.Server.Services.GetRequiredService<BrideZaServer.State>();

    void Go(string route) => app.Phone.Loop.Run(() => Shell.Current.GoToAsync(route)).GetAwaiter().GetResult();

    T Current<T>() where T : Page => Assert.IsType<T>(app.Phone.Loop.Run(() => Shell.Current.CurrentPage));

    /// <summary>What a tap does: the page's own handler, on the main loop, then waits until the app is idle.
    /// A Func sender is made in the same turn (a button bound to what the page holds at the tap).</summary>
    void Tap(object page, string handler, object sender = null, EventArgs args = null)
    {
        var m = page.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        app.Phone.Loop.Run(() => m.Invoke(page, [sender is Func<object> f ? f() : sender, args ?? EventArgs.Empty]));
        app.Phone.Loop.WaitIdle(TimeSpan.FromSeconds(30));
    }

    BrideZa.Services.ISQLiteDatastore Db => app.Phone.MauiApp.Services.GetRequiredService<BrideZa.Services.ISQLiteDatastore>();

    BrideZa.ViewModels.AccountToolingViewModal ToolsVm => (BrideZa.ViewModels.AccountToolingViewModal)Current<AccountTooling>().BindingContext;

    /// <summary>A group card's button: bound to the group instance GroupList holds at the tap (a reload replaces them).</summary>
    Func<object> Card(string guid, Action<BrideZa.Models.Group> change = null)
    {
        var vm = ToolsVm;
        return () =>
        {
            var group = vm.GroupList.Single(g => g.GUID == guid);
            change?.Invoke(group);
            return new Button { CommandParameter = group, BindingContext = group };
        };
    }

    static string StoredCode(string user, string field)
    {
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "cognito-users.json");
        using var doc = JsonDocument.Parse(File.ReadAllText(file));
        return doc.RootElement.EnumerateArray().First(u => u.GetProperty("Username").GetString() == user).GetProperty(field).GetString();
    }

    static CognitoUser Cognito(string user)
        => new(user, App.ConstantsVar.clientID, null, new AmazonCognitoIdentityProviderClient(null, RegionEndpoint.USWest2));

    /// <summary>Signs a user up through the app's SignUp page from the Tools tab and confirms the code.</summary>
    void SignUp(string user, string password)
    {
        Go("//AccountTooling");
        Tap(Current<AccountTooling>(), "SignUp_Button_Clicked");
        var page = Current<SignUp>();
        var vm = (SignUpViewModel)page.BindingContext;
        (vm.Username, vm.Email, vm.Password, vm.Password2) = (user, user + "@example.com", password, password);
        Tap(page, "Button_Clicked");
        Current<AccountTooling>();
        Cognito(user).ConfirmSignUpAsync(StoredCode(user, "ConfirmationCode"), false).GetAwaiter().GetResult();
    }

    /// <summary>Signs a new user up and in through the app (Tools tab -> SignUp, SignIn), answering the vessel prompt.</summary>
    string SignInApp(string vessel = "Sea Otter")
    {
        var user = "skipper" + Guid.NewGuid().ToString("N")[..6];
        SignUp(user, "longpassword1");
        if (SecureStorage.GetAsync("user_sub").Result != null)
        {
            app.Phone.Answers.Enqueue("Yes"); // an earlier test's user signs out first: its socket closes with it
            Tap(Current<AccountTooling>(), "LogOut_Button_Clicked");
        }
        SignIn(user, vessel);
        return user;
    }

    /// <summary>Signs the user in from the Tools tab, answering the vessel prompt when one is given.</summary>
    void SignIn(string user, string vessel)
    {
        Tap(Current<AccountTooling>(), "SignIn_Button_Clicked");
        var signIn = Current<SignIn>();
        var vm = (SignInViewModel)signIn.BindingContext;
        (vm.Username, vm.Password) = (user, "longpassword1");
        if (vessel != null) app.Phone.Answers.Enqueue(vessel);
        Tap(signIn, "SignIn_Button_Clicked");
        // the socket opens for the new user; a connect within 5 s of the last attempt is skipped and the
        // sharing timer tries again (30 s), so what the app sends meanwhile would be dropped
        Assert.True(Eventually(() => App.LocationSharing.client?.State == System.Net.WebSockets.WebSocketState.Open));
    }

    /// <summary>The second user: signed up and in through the Cognito stand-in's classes; returns its access token.</summary>
    string OtherUser(string user)
    {
        var provider = new AmazonCognitoIdentityProviderClient(null, RegionEndpoint.USWest2);
        new CognitoUserPool(App.ConstantsVar.userPoolID, App.ConstantsVar.clientID, provider)
            .SignUpAsync(user, "otherpassword1", new Dictionary<string, string> { ["email"] = user + "@example.com" }, null).GetAwaiter().GetResult();
        var cognito = Cognito(user);
        cognito.ConfirmSignUpAsync(StoredCode(user, "ConfirmationCode"), false).GetAwaiter().GetResult();
        cognito.StartWithSrpAuthAsync(new InitiateSrpAuthRequest { Password = "otherpassword1" }).GetAwaiter().GetResult();
        Manage(cognito.SessionTokens.AccessToken, "GetMyUser", "{}"); // the account server now knows the user
        return cognito.SessionTokens.AccessToken;
    }

    /// <summary>The account API's managemembers call, as AccountWebServices makes it.</summary>
    static string Manage(string token, string action, string body)
    {
        var message = new HttpRequestMessage(HttpMethod.Put, $"{App.ConstantsVar.AccountAPIURL}/groups/managemembers?action={action}") { Content = new StringContent(body) };
        message.Headers.Add("token", token);
        message.Headers.Add("x-api-key", "key");
        var response = new HttpClient().Send(message);
        Assert.True(response.IsSuccessStatusCode, response.Content.ReadAsStringAsync().Result);
        return response.Content.ReadAsStringAsync().Result;
    }

    [Fact]
    public void Account_sign_up_sign_in_saves_the_vessel_and_sign_out()
    {
        var user = SignInApp("Sea Otter");

        Assert.Equal("Sea Otter", State.Users[user].Vessel);
        Assert.Equal("Sea Otter", App.AppSettings.VesselName);
        var tools = Current<AccountTooling>();
        var vm = (BrideZa.ViewModels.AccountToolingViewModal)tools.BindingContext;
        Assert.True(vm.SignedIn);

        Tap(tools, "MyAccount_Button_Clicked");
        var account = Current<MyAccount>();
        string Shown() => app.Phone.Loop.Run(() => string.Join("|", account.GetVisualTreeDescendants().OfType<Label>().Select(l => l.Text)));
        Assert.True(Eventually(() => Shown() == $"User: {user}|Vessel: Sea Otter|Email: {user}@example.com|Subscription: None", false), Shown());
        Go("..");
        app.Phone.Loop.WaitIdle(TimeSpan.FromSeconds(30));
        Assert.Same(tools, Current<AccountTooling>());

        app.Phone.Answers.Enqueue("Yes");
        Tap(tools, "LogOut_Button_Clicked");
        Assert.False(vm.SignedIn);
        Assert.Null(SecureStorage.GetAsync("user_sub").Result);
        Assert.NotEqual(System.Net.WebSockets.WebSocketState.Open, App.LocationSharing.client?.State ?? default);
        Thread.Sleep(31000); // a reconnect (the listener's after 3 s, the heartbeat's within 30 s) would find no token and ask to sign in
        Assert.False(App.AppSettings.SignInError);

        // invited while signed out: signed in again, the Tools tab shows the invitation
        var guid = Invited(user, OtherUser("owner" + Guid.NewGuid().ToString("N")[..6]));
        SignIn(user, null);
        Assert.True(Eventually(() => vm.PendingGroupList.Any(g => g.GUID == guid)));
    }

    [Fact]
    public void Groups_created_invited_accepted_are_listed_by_both()
    {
        SignInApp();
        var other = "mate" + Guid.NewGuid().ToString("N")[..6];
        var token = OtherUser(other);

        var tools = Current<AccountTooling>();
        Tap(tools, "NewGroup_Clicked");
        var edit = Current<EditGroup>();
        var group = ((EditGroupViewModel)edit.BindingContext).group;
        group.GroupName = "Crew " + other;
        Tap(edit, "Save_Clicked");
        Assert.Contains(group.GUID, State.Groups.Keys);

        var vm = (BrideZa.ViewModels.AccountToolingViewModal)Current<AccountTooling>().BindingContext;
        Tap(Current<AccountTooling>(), "GroupTapGestureRecognizer_Tapped", new Button { BindingContext = vm.GroupList.Single(g => g.GUID == group.GUID) });
        app.Phone.Answers.Enqueue(other);
        Tap(Current<EditGroup>(), "InviteMember_Clicked");
        Go("..");

        var pending = JsonDocument.Parse(Manage(token, "GetMyUser", "{}")).RootElement.GetProperty("PendingGroups");
        Assert.Contains(pending.EnumerateArray(), g => g.GetProperty("GUID").GetString() == group.GUID);
        Manage(token, "AcceptGroup", $"{{\"group\":\"{group.GUID}\"}}");
        Assert.Contains(JsonDocument.Parse(Manage(token, "GetMyUser", "{}")).RootElement.GetProperty("ConfirmedGroups").EnumerateArray(), g => g.GetProperty("GUID").GetString() == group.GUID);

        app.Phone.Loop.Run(vm.LoadGroups);
        app.Phone.Loop.WaitIdle(TimeSpan.FromSeconds(30));
        var listed = Assert.Single(vm.GroupList, g => g.GUID == group.GUID);
        Assert.Equal(2, listed.Members.Count);

        // the card's Display on Map and Show Label switches are kept
        var (onMap, label) = (listed.LoadOnMap, listed.DisplayCallout);
        Thread.Sleep(600); // a toggle within 500 ms of the last save is dropped
        Tap(Current<AccountTooling>(), "Switch_Toggled", Card(group.GUID, g => (g.LoadOnMap, g.DisplayCallout) = (!onMap, !label)), new ToggledEventArgs(!onMap));
        Assert.True(Eventually(() => Db.GetGroup(null, group.GUID).Result is var kept && kept.LoadOnMap == !onMap && kept.DisplayCallout == !label, false));
    }

    /// <summary>A group the other user owns and the app's user has joined with the Tools tab's Join Group, as the app lists it.</summary>
    BrideZa.Models.Group JoinedGroup(string appUser, string token, Func<string, Task> beforeJoining = null)
    {
        var guid = Invited(appUser, token, beforeJoining);
        Go("//LogList");
        Go("//AccountTooling"); // the tab opened again shows the invitation
        var vm = ToolsVm;
        Assert.True(Eventually(() => vm.PendingGroupList.Any(g => g.GUID == guid)));
        Tap(Current<AccountTooling>(), "JoinGroup_Button_Clicked", (Func<object>)(() => new Button { CommandParameter = vm.PendingGroupList.Single(g => g.GUID == guid) }));
        Assert.True(Eventually(() => vm.GroupList.Any(g => g.GUID == guid)));
        return app.Phone.Loop.Run(() => vm.GroupList.Single(g => g.GUID == guid));
    }

    /// <summary>A group the other user creates and invites the app's user to; returns its GUID.</summary>
    string Invited(string appUser, string token, Func<string, Task> beforeJoining = null)
    {
        var guid = Guid.NewGuid().ToString();
        var create = new HttpRequestMessage(HttpMethod.Post, $"{App.ConstantsVar.AccountAPIURL}/groups/create_group")
        { Content = new StringContent($"{{\"GUID\":\"{guid}\",\"GroupName\":\"Fleet {guid[..4]}\"}}") };
        create.Headers.Add("token", token);
        create.Headers.Add("x-api-key", "key");
        Assert.True(new HttpClient().Send(create).IsSuccessStatusCode);
        beforeJoining?.Invoke(guid).GetAwaiter().GetResult();
        Manage(token, "InviteMember", $"{{\"group\":\"{guid}\",\"Member\":\"{appUser}\"}}");
        return guid;
    }

    /// <summary>The other user's websocket, as WebServicesService opens it.</summary>
    async Task<System.Net.WebSockets.ClientWebSocket> Socket(string token)
    {
        var ws = new System.Net.WebSockets.ClientWebSocket();
        ws.Options.SetRequestHeader("Authentication", token);
        ws.Options.SetRequestHeader("x-api-key", "key");
        await ws.ConnectAsync(new Uri(App.ConstantsVar.WebSocketURL), default);
        return ws;
    }

    static async Task<string> Receive(System.Net.WebSockets.ClientWebSocket ws, string containing)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var buffer = new byte[65536];
        while (true)
        {
            var text = new MemoryStream();
            System.Net.WebSockets.WebSocketReceiveResult r;
            do { r = await ws.ReceiveAsync(buffer, cts.Token); text.Write(buffer, 0, r.Count); } while (!r.EndOfMessage);
            var json = System.Text.Encoding.UTF8.GetString(text.ToArray());
            if (json.Contains(containing)) return json;
        }
    }

    /// <summary>Polls f on the main loop (off it for the database, whose calls are awaited).</summary>
    bool Eventually(Func<bool> f, bool onLoop = true)
    {
        for (var i = 0; i < 100; i++, Thread.Sleep(700))
            if (onLoop ? app.Phone.Loop.Run(f) : f()) return true;
        return false;
    }

    [Fact]
    public void Group_left_from_its_page_is_gone_for_the_server_and_the_list()
    {
        var user = SignInApp();
        var group = JoinedGroup(user, OtherUser("owner" + Guid.NewGuid().ToString("N")[..6]));
        Tap(Current<AccountTooling>(), "GroupTapGestureRecognizer_Tapped", Card(group.GUID));
        app.Phone.Answers.Enqueue("Yes");
        Tap(Current<EditGroup>(), "LeaveGroup_Clicked");
        Assert.DoesNotContain(State.Groups[group.GUID].Roster, m => m.User == user);
        Assert.True(Eventually(() => { ToolsVm.LoadGroups(); return !ToolsVm.GroupList.Any(g => g.GUID == group.GUID); }));
    }

    [Fact]
    public async Task Chat_loads_the_latest_and_sends_to_the_other_member()
    {
        var user = SignInApp("Kestrel");
        var other = "mate" + Guid.NewGuid().ToString("N")[..6];
        var token = OtherUser(other);
        var group = JoinedGroup(user, token);
        using var ws = await Socket(token);
        var sent = $"{{\"MessageType\":\"ChatMessage\",\"GroupGUID\":\"{group.GUID}\",\"GUID\":\"{Guid.NewGuid()}\",\"MessageString\":\"ahoy {other}\"}}";
        await ws.SendAsync(System.Text.Encoding.UTF8.GetBytes(sent), System.Net.WebSockets.WebSocketMessageType.Text, true, default);
        Assert.True(Eventually(() => State.Chats.ContainsKey(group.GUID)));

        Tap(Current<AccountTooling>(), "GroupChat_Clicked", new Button { BindingContext = group });
        var chat = Current<BrideZa.Views.Modals.Chat.ChatWindow>();
        var vm = (BrideZa.ViewModels.ModalViewModels.ChatViewModels.ChatWindowViewModel)chat.BindingContext;
        Assert.True(Eventually(() => vm.Messages.OfType<Syncfusion.Maui.Chat.TextMessage>().Any(m => m.Text == "ahoy " + other)));

        Tap(chat, "sfChat_SendMessage", null, new Syncfusion.Maui.Chat.SendMessageEventArgs { Message = new Syncfusion.Maui.Chat.TextMessage { Text = "aye " + user } });
        Assert.Contains("Kestrel", await Receive(ws, "aye " + user));
        Go("..");
    }

    static Task Send(System.Net.WebSockets.ClientWebSocket ws, string json)
        => ws.SendAsync(System.Text.Encoding.UTF8.GetBytes(json), System.Net.WebSockets.WebSocketMessageType.Text, true, default);

    [Fact]
    public async Task Chat_loads_earlier_messages_on_demand()
    {
        var user = SignInApp("Skua");
        var token = OtherUser("mate" + Guid.NewGuid().ToString("N")[..6]);
        using var ws = await Socket(token);
        // before the app's user joins, 51 messages a minute apart: the server's latest chats are the last 25
        var t0 = DateTimeOffset.UtcNow.AddHours(-1).ToUnixTimeMilliseconds();
        var group = JoinedGroup(user, token, async guid =>
        {
            for (var i = 0; i < 51; i++)
                await Send(ws, $"{{\"MessageType\":\"ChatMessage\",\"GroupGUID\":\"{guid}\",\"GUID\":\"{Guid.NewGuid()}\",\"SentTime\":{t0 + i * 60000},\"MessageString\":\"m{i}\"}}");
            Assert.True(Eventually(() => State.Chats.TryGetValue(guid, out var c) && c.Count == 51));
        });

        BrideZa.ViewModels.ModalViewModels.ChatViewModels.ChatWindowViewModel Open()
        {
            Tap(Current<AccountTooling>(), "GroupChat_Clicked", new Button { BindingContext = group });
            return (BrideZa.ViewModels.ModalViewModels.ChatViewModels.ChatWindowViewModel)Current<BrideZa.Views.Modals.Chat.ChatWindow>().BindingContext;
        }
        bool Shows(BrideZa.ViewModels.ModalViewModels.ChatViewModels.ChatWindowViewModel vm, string text)
            => vm.Messages.OfType<Syncfusion.Maui.Chat.TextMessage>().Any(m => m.Text == text);
        var first = Open();
        Assert.True(Eventually(() => Shows(first, "m50") && Shows(first, "m26")));
        Go("..");

        // opened again, the window starts from the stored ones; loading more asks for those before the first
        var vm = Open();
        Assert.True(Eventually(() => Shows(vm, "m26")));
        Assert.False(Shows(vm, "m25"));
        Assert.True(app.Phone.Loop.Run(() => vm.LoadMoreCommand.CanExecute(null)));
        app.Phone.Loop.Run(() => vm.LoadMoreCommand.Execute(null));
        Assert.True(Eventually(() => Shows(vm, "m1")));
        Assert.False(Shows(vm, "m0"));
        app.Phone.Loop.Run(() => vm.LoadMoreCommand.Execute(null)); // a second time: those before the earliest shown
        Assert.True(Eventually(() => Shows(vm, "m0")));
        Go("..");
    }

    [Fact]
    public async Task Waypoint_shared_through_the_popup_reaches_the_other_member_and_theirs_is_stored()
    {
        var user = SignInApp("Tern");
        var token = OtherUser("mate" + Guid.NewGuid().ToString("N")[..6]);
        var group = JoinedGroup(user, token);
        var mine = new BrideZa.Models.Waypoint { Name = "Reef " + user, Lat = 58.7, Lng = -157.1, OwnerGUID = App.AppSettings.UserSub };
        await Db.AddWaypoint(mine);
        using var ws = await Socket(token);

        var tools = Current<AccountTooling>();
        Tap(tools, "ShareWaypoint_Clicked", Card(group.GUID));
        BrideZa.Views.Popups.WaypointSharingPopup popup = null;
        Assert.True(Eventually(() => (popup = tools.LogicalChildren.OfType<BrideZa.Views.Popups.WaypointSharingPopup>().LastOrDefault()) != null));
        // the popup's row for the waypoint, as its list draws it: Share
        app.Phone.Loop.Run(() =>
        {
            var list = popup.GetVisualTreeDescendants().OfType<CollectionView>().Single();
            var row = (View)list.ItemTemplate.CreateContent();
            row.BindingContext = list.ItemsSource.Cast<BrideZa.Models.Waypoint>().Single(w => w.GUID == mine.GUID);
            ((IButtonController)row.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == "Share")).SendClicked();
        });
        var got = JsonDocument.Parse(await Receive(ws, mine.GUID)).RootElement;
        Assert.Equal(("TransferWayPoint", mine.Name), (got.GetProperty("MessageType").GetString(), got.GetProperty("Waypoint").GetProperty("Name").GetString()));
        Assert.Contains(mine.GUID, State.Groups[group.GUID].SharedFeaturesGUIDs);
        Assert.False(app.Phone.Loop.Run(() => tools.LogicalChildren.Contains(popup)));

        // the other member's waypoint, shared with the group, is stored by the app
        var theirs = Guid.NewGuid().ToString();
        await Send(ws, $"{{\"msg\":\"UploadWayPoint\",\"token\":\"{token}\",\"Waypoint\":{{\"GUID\":\"{theirs}\",\"Name\":\"Buoy\",\"Lat\":58.8,\"Lng\":-157.2,\"GroupGUIDList\":\"{group.GUID}\",\"LastUpdatedTicks\":{DateTime.UtcNow.Ticks}}}}}");
        Assert.True(Eventually(() => Db.GetWaypoints(false).Result.Any(w => w.GUID == theirs && w.Name == "Buoy"), false));
        foreach (var w in Db.GetWaypoints(false).Result.Where(w => w.GUID == theirs || w.GUID == mine.GUID).ToList())
            await Db.DeleteWaypoint(w);
    }

    [Fact]
    public async Task Sharing_location_puts_the_boat_on_the_other_members_map()
    {
        var user = SignInApp("Petrel");
        var token = OtherUser("mate" + Guid.NewGuid().ToString("N")[..6]);
        var group = JoinedGroup(user, token);
        var tools = Current<AccountTooling>();
        Tap(tools, "StartSharingButton_Clicked", Card(group.GUID));

        // The boat moves on (about 550 m a fix): the background GPS delegate passes on a fix only 200 m and
        // a minute after the last one it passed, and a send waits SharingFrequency (30 s) after the last.
        var start = 40 + Random.Shared.NextDouble() * 10;
        var lat = start;
        var sent = false;
        for (var deadline = DateTime.Now.AddSeconds(150); !sent && DateTime.Now < deadline; Thread.Sleep(1000))
        {
            app.Phone.Loop.Run(() => app.Phone.Gps.Push(new Location(lat += 0.005, -124.5)));
            sent = State.Locations.TryGetValue(user, out var l) && double.Parse(l["Lat"].ToString(), System.Globalization.CultureInfo.InvariantCulture) > start;
        }
        Assert.True(sent, "location not sent");

        using var ws = await Socket(token);
        await ws.SendAsync("{\"MessageType\":\"GetLocations\"}"u8.ToArray(), System.Net.WebSockets.WebSocketMessageType.Text, true, default);
        var seen = JsonDocument.Parse(await Receive(ws, user)).RootElement;
        Assert.Equal("Petrel", seen.GetProperty("Vessel").GetString());
        Assert.Contains(group.GUID, seen.GetProperty("GroupGUIDs").EnumerateArray().Select(g => g.GetString()));
        Assert.True(double.Parse(seen.GetProperty("LocationMessageInfo").GetProperty("Lat").GetString(), System.Globalization.CultureInfo.InvariantCulture) > start);
        Tap(tools, "StopSharingButton_Clicked", Card(group.GUID));
    }

    /// <summary>Runs f with every dialog recorded and answered by answer (null = cancel), then puts the phone's answerer back.</summary>
    List<Platform.Dialog> Dialogs(Func<Platform.Dialog, string> answer, Action f, Func<List<Platform.Dialog>, bool> until = null)
    {
        var seen = new List<Platform.Dialog>();
        var old = app.Phone.Answer;
        app.Phone.Answer = d => { lock (seen) seen.Add(d); return Task.FromResult(answer(d)); };
        try
        {
            f();
            for (var i = 0; i < 60 && until != null && !until(seen); i++) Thread.Sleep(500); // the handler may wait on the pool
            Thread.Sleep(500);
            app.Phone.Loop.WaitIdle(TimeSpan.FromSeconds(10));
        }
        finally { app.Phone.Answer = old; }
        return seen;
    }

    [Fact]
    public void SignUp_form_refuses_bad_fields_before_asking_the_pool()
    {
        Go("//AccountTooling");
        Go("SignUp");
        var page = Current<SignUp>();
        var vm = (SignUpViewModel)page.BindingContext;
        (vm.Username, vm.Email, vm.Password, vm.Password2) = ("ab", "not-an-email", "short", "shorter");
        Tap(page, "Button_Clicked");

        Assert.Equal("Username must be at least 3 characters", vm.UsernameValidationMessage);
        Assert.Equal("Please enter a valid email address", vm.EmailValidationMessage);
        Assert.Equal(("Too Short", "Passwords do not match"), (vm.PasswordStrengthText, vm.ConfirmPasswordValidationMessage));
        vm.ValidateUsername(new string('a', 31), true);
        Assert.Equal("Username must be less than 30 characters", vm.UsernameValidationMessage);
        vm.ValidateUsername("a b!", true);
        Assert.Equal("Username can only contain letters, numbers, and underscores", vm.UsernameValidationMessage);
        vm.ValidatePassword("twelve_chars");
        Assert.Equal("Strong", vm.PasswordStrengthText);
        Current<SignUp>(); // nothing was sent: the page stays
        Go("..");
    }

    [Fact]
    public void SignIn_refuses_a_wrong_password_and_forgot_password_resets_it()
    {
        var user = "skipper" + Guid.NewGuid().ToString("N")[..6];
        SignUp(user, "longpassword1");
        Go("SignIn");
        var page = Current<SignIn>();
        var vm = (SignInViewModel)page.BindingContext;
        // typed just before each tap: the page fills in the last signed-in user's name when it has read the settings
        Func<object> Typed(string password) => () => { (vm.Username, vm.Password) = (user, password); return null; };
        Tap(page, "SignIn_Button_Clicked", Typed("wrongpassword"));
        Current<SignIn>(); // refused: the page stays

        // the code prompt, a too-short password (asked again), then a good one
        var answers = new Queue<string>(["short", "newpassword99"]);
        var seen = Dialogs(d => d.Kind != "prompt" ? null : d.Title == "Forgot Password" ? StoredCode(user, "PasswordResetCode") : answers.Dequeue(),
            () => Tap(page, "ForgotPW_Clicked", Typed("")), seen => seen.Count >= 3 && StoredCode(user, "PasswordResetCode") == null);
        Assert.Equal(["Forgot Password", "New Password", "New Password"], seen.Select(d => d.Title)); // one-button alerts reach no answerer
        Cognito(user).StartWithSrpAuthAsync(new InitiateSrpAuthRequest { Password = "newpassword99" }).GetAwaiter().GetResult();
        Go("..");
    }

    [Fact]
    public void LogVisualization_shows_log_lines_and_switches_debugging_and_the_tutorial_steps()
    {
        Go("//AccountTooling");
        void Open(string item) // a tap on the Tools tab's toolbar item
        {
            app.Phone.Loop.Run(() => ((IMenuItemController)Current<AccountTooling>().ToolbarItems.Single(i => i.Text == item)).Activate());
            app.Phone.Loop.WaitIdle(TimeSpan.FromSeconds(10));
        }
        Open("Troubleshooting");
        var page = Current<BrideZa.Views.Modals.LogVisualizationPage>();
        var vm = (BrideZa.ViewModels.ModalViewModels.LogVisualizationViewModel)page.BindingContext;
        app.Phone.Loop.Run(() => App.ApplicationLogHandler?.Invoke(this, new BrideZa.Models.ApplicationLogEntry { Name = "probe", Message = "first" }));
        app.Phone.Loop.WaitIdle(TimeSpan.FromSeconds(10));
        Assert.Contains(vm.LogEntries, e => e.Message == "first");
        Tap(page, "PauseList_Clicked");
        app.Phone.Loop.Run(() => App.ApplicationLogHandler?.Invoke(this, new BrideZa.Models.ApplicationLogEntry { Name = "probe", Message = "paused" }));
        app.Phone.Loop.WaitIdle(TimeSpan.FromSeconds(10));
        Assert.DoesNotContain(vm.LogEntries, e => e.Message == "paused");
        // "Disable Chat" / "Disable Waypoints" do as they say
        Tap(page, "ChatDebug_Clicked");
        Tap(page, "WaypointDebug_Clicked");
        Assert.Equal((false, false), (App.ConstantsVar.ChatDebugging, App.ConstantsVar.WayPointDebugging));
        Tap(page, "ChatDebug_Clicked");
        Tap(page, "WaypointDebug_Clicked");
        Go("..");

        Open("Help");
        var tutorial = Current<TutorialModal>();
        string Caption() => app.Phone.Loop.Run(() => ((Label)tutorial.FindByName("ImageLabel")).Text);
        var steps = Enumerable.Range(0, 5).Select(_ => { var c = Caption(); Tap(tutorial, "Next_Clicked_2"); return c; }).ToList();
        Assert.Equal(["Navigation", "Offline Maps", "Logs", "Tools", "Tools"], steps.Select(c => c[..c.IndexOf(':')]));
        Tap(tutorial, "Previous_Clicked_1");
        Assert.StartsWith("Logs", Caption());
        Tap(tutorial, "Exit_Button_Clicked");
        Current<AccountTooling>();
    }

    [Fact]
    public void Document_store_lists_the_fishing_documents_and_opens_the_chosen_one()
    {
        Go("//AccountTooling");
        var tools = Current<AccountTooling>();
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FishingDoc_permit_notice.pdf");
        Assert.True(Eventually(() => File.Exists(file))); // downloaded after the start
        Tap(tools, "ViewDocumentStorePDF_Clicked");
        var popup = app.Phone.Loop.Run(() => tools.LogicalChildren.OfType<BrideZa.Views.Popups.DocumentStorePopup>().Single());
        // the popup's category row, then its document's row, as the lists draw them: View
        app.Phone.Loop.Run(() =>
        {
            var categories = popup.GetVisualTreeDescendants().OfType<CollectionView>().First();
            var category = (View)categories.ItemTemplate.CreateContent();
            category.BindingContext = Assert.Single(categories.ItemsSource.Cast<BrideZa.Models.FishingDocContainer>(), c => c.Name == "Nushagak District");
            var documents = category.GetVisualTreeDescendants().OfType<CollectionView>().Single();
            var row = (View)documents.ItemTemplate.CreateContent();
            row.BindingContext = Assert.Single(documents.ItemsSource.Cast<BrideZa.Models.FishingDocument>());
            ((IButtonController)row.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == "View")).SendClicked();
        });
        app.Phone.Loop.WaitIdle(TimeSpan.FromSeconds(10));
        // the phone is Android: the document goes to the viewer through the launcher, then the store closes
        Assert.True(Eventually(() => app.Phone.Opened.Any(o => o.Contains("FishingDoc_permit_notice.pdf")) && !tools.LogicalChildren.Contains(popup)));
    }

    [Fact]
    public void Announcements_list_by_count_and_open_after_their_download()
    {
        Go("//AccountTooling");
        var tools = Current<AccountTooling>();
        var vm = (BrideZa.ViewModels.AccountToolingViewModal)tools.BindingContext;
        Tap(tools, "TotalAnnouncementCount_SelectedIndexChanged", new Picker { ItemsSource = new[] { "5", "10" }, SelectedItem = "10" });
        Assert.True(Eventually(() => vm.AnnouncementList.Any()));
        var notice = app.Phone.Loop.Run(() => vm.AnnouncementList.First(a => a.S3FileNameKey == "announcements/season_opening.pdf"));

        Tap(tools, "ViewAnnouncement_Clicked", new Button { CommandParameter = notice });
        // the phone is Android: the downloaded PDF goes to the viewer through the launcher
        Assert.Contains(app.Phone.Opened, o => o.Contains("Announcement_season_opening.pdf"));

        // a search typed, then a fishery picked: the fishery is still picked on the next visit
        var (fishery, search) = app.Phone.Loop.Run(() => (tools.GetVisualTreeDescendants().OfType<Picker>().First(p => p.Items.Contains("PWS")), tools.GetVisualTreeDescendants().OfType<Entry>().First(e => e.Placeholder == "Nushagak/Copper River")));
        app.Phone.Loop.Run(() => { fishery.SelectedItem = "Search"; search.Text = "season"; fishery.SelectedItem = "PWS"; });
        Go("//LogList");
        Go("//AccountTooling");
        app.Phone.Loop.WaitIdle(TimeSpan.FromSeconds(30));
        Assert.Equal("PWS", app.Phone.Loop.Run(() => fishery.SelectedItem));
        app.Phone.Loop.Run(() => fishery.SelectedItem = "All");
    }

    [Fact]
    public async Task Nmea_aivdm_goes_to_the_server_as_ais_for_the_other_members()
    {
        var user = SignInApp("Gannet");
        var token = OtherUser("mate" + Guid.NewGuid().ToString("N")[..6]);
        var group = JoinedGroup(user, token);
        Tap(Current<AccountTooling>(), "StartSharingButton_Clicked", Card(group.GUID)); // AIS goes to the groups the user shares with
        using var ws = await Socket(token);
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        using var stop = new CancellationTokenSource();
        _ = NmeaDevice.NmeaServer.Serve(listener, ["!AIVDM,1,1,,A,15N60H@00ODaw:0Qaob4d3ht0000,0*37"], 200, stop.Token); // type 1: MMSI 367100001 at 58.815 N 158.6 W
        var map = app.Phone.Loop.Run(() => (MapPage)((IShellContentController)((AppShell)app.Phone.Window.Page).Items[0].Items[0].Items[0]).GetOrCreateContent());
        void Set(bool on, string host, int port, double offset) // Settings' switches and entries, as NavigationJobsTests' Nmea test sets them
        {
            foreach (var settings in new[] { App.AppSettings, ((BrideZa.ViewModels.MapViewModel)map.BindingContext).settings })
                (settings.EnableUseNMEALocation, settings.NMEAServerHost, settings.NMEAServerPort, settings.DepthSounderOffset) = (on, host, port, offset);
            Db.UpdateSetting(App.AppSettings).GetAwaiter().GetResult();
        }
        Set(true, "127.0.0.1", ((System.Net.IPEndPoint)listener.LocalEndpoint).Port, 0);
        _ = Task.Run(() => App.ILocalNetworkServices.ConnectToNMEAServer(App.AppSettings.NMEAServerHost, App.AppSettings.NMEAServerPort, false));
        try
        {
            Assert.True(Eventually(() => State.Ais.TryGetValue("367100001", out var t) && t.Lat == 58.815 && t.Groups.Contains(group.GUID), false));
            Assert.Contains("\"AIS_Update\"", await Receive(ws, "367100001")); // relayed to the other member
        }
        finally
        {
            App.ILocalNetworkServices.StopNMEAClient();
            Set(false, "", 1456, 0);
            stop.Cancel();
            listener.Stop();
            Go("//AccountTooling");
            Tap(Current<AccountTooling>(), "StopSharingButton_Clicked", Card(group.GUID));
            Go("//MapPage");
        }
    }
}
