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

    /// <summary>What a tap does: the page's own handler, on the main loop, then waits until the app is idle.</summary>
    void Tap(object page, string handler, object sender = null, EventArgs args = null)
    {
        var m = page.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        app.Phone.Loop.Run(() => m.Invoke(page, [sender, args ?? EventArgs.Empty]));
        app.Phone.Loop.WaitIdle(TimeSpan.FromSeconds(30));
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
        Tap(Current<AccountTooling>(), "SignIn_Button_Clicked");
        var signIn = Current<SignIn>();
        var vm = (SignInViewModel)signIn.BindingContext;
        (vm.Username, vm.Password) = (user, "longpassword1");
        app.Phone.Answers.Enqueue(vessel);
        Tap(signIn, "SignIn_Button_Clicked");
        return user;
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

        app.Phone.Answers.Enqueue("Yes");
        Tap(tools, "LogOut_Button_Clicked");
        Assert.False(vm.SignedIn);
        Assert.Null(SecureStorage.GetAsync("user_sub").Result);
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
    }

    /// <summary>A group the other user owns and the app's user has joined, as the app lists it.</summary>
    BrideZa.Models.Group JoinedGroup(string appUser, string token)
    {
        var guid = Guid.NewGuid().ToString();
        var create = new HttpRequestMessage(HttpMethod.Post, $"{App.ConstantsVar.AccountAPIURL}/groups/create_group")
        { Content = new StringContent($"{{\"GUID\":\"{guid}\",\"GroupName\":\"Fleet {guid[..4]}\"}}") };
        create.Headers.Add("token", token);
        create.Headers.Add("x-api-key", "key");
        Assert.True(new HttpClient().Send(create).IsSuccessStatusCode);
        Manage(token, "InviteMember", $"{{\"group\":\"{guid}\",\"Member\":\"{appUser}\"}}");
        var vm = (BrideZa.ViewModels.AccountToolingViewModal)Current<AccountTooling>().BindingContext;
        app.Phone.Loop.Run(() => App.AccountWebService.AcceptGroupMembership(guid)).GetAwaiter().GetResult();
        Assert.True(Eventually(() => { vm.LoadGroups(); return vm.GroupList.Any(g => g.GUID == guid); }));
        return vm.GroupList.Single(g => g.GUID == guid);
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

    bool Eventually(Func<bool> f)
    {
        for (var i = 0; i < 100; i++, Thread.Sleep(700))
            if (app.Phone.Loop.Run(f)) return true;
        return false;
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

    /// <summary>Runs f with every dialog recorded and answered by answer (null = cancel), then puts the phone's answerer back.</summary>
    List<Platform.Dialog> Dialogs(Func<Platform.Dialog, string> answer, Action f)
    {
        var seen = new List<Platform.Dialog>();
        var old = app.Phone.Answer;
        app.Phone.Answer = d => { lock (seen) seen.Add(d); return Task.FromResult(answer(d)); };
        try { f(); Thread.Sleep(500); app.Phone.Loop.WaitIdle(TimeSpan.FromSeconds(10)); }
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
        (vm.Username, vm.Password) = (user, "wrongpassword");
        Tap(page, "SignIn_Button_Clicked");
        Current<SignIn>(); // refused: the page stays

        // the code prompt, a too-short password (asked again), then a good one
        var answers = new Queue<string>(["short", "newpassword99"]);
        var seen = Dialogs(d => d.Kind != "prompt" ? null : d.Title == "Forgot Password" ? StoredCode(user, "PasswordResetCode") : answers.Dequeue(),
            () => Tap(page, "ForgotPW_Clicked"));
        Assert.Equal(["Forgot Password", "New Password", "New Password"], seen.Select(d => d.Title)); // one-button alerts reach no answerer
        Cognito(user).StartWithSrpAuthAsync(new InitiateSrpAuthRequest { Password = "newpassword99" }).GetAwaiter().GetResult();
        Go("..");
    }

    [Fact]
    public void LogVisualization_shows_log_lines_and_switches_debugging_and_the_tutorial_steps()
    {
        Go("LogVisualizationPage");
        var page = Current<BrideZa.Views.Modals.LogVisualizationPage>();
        var vm = (BrideZa.ViewModels.ModalViewModels.LogVisualizationViewModel)page.BindingContext;
        app.Phone.Loop.Run(() => App.ApplicationLogHandler?.Invoke(this, new BrideZa.Models.ApplicationLogEntry { Name = "probe", Message = "first" }));
        app.Phone.Loop.WaitIdle(TimeSpan.FromSeconds(10));
        Assert.Contains(vm.LogEntries, e => e.Message == "first");
        Tap(page, "PauseList_Clicked");
        app.Phone.Loop.Run(() => App.ApplicationLogHandler?.Invoke(this, new BrideZa.Models.ApplicationLogEntry { Name = "probe", Message = "paused" }));
        app.Phone.Loop.WaitIdle(TimeSpan.FromSeconds(10));
        Assert.DoesNotContain(vm.LogEntries, e => e.Message == "paused");
        var chat = App.ConstantsVar.ChatDebugging;
        Tap(page, "ChatDebug_Clicked");
        Assert.NotEqual(chat, App.ConstantsVar.ChatDebugging);
        Tap(page, "ChatDebug_Clicked");
        Go("..");

        // no page opens the tutorial (see the report): its own buttons step through its pages
        var tutorial = app.Phone.Loop.Run(() => new TutorialModal());
        string Caption() => app.Phone.Loop.Run(() => ((Label)tutorial.FindByName("ImageLabel")).Text);
        var steps = Enumerable.Range(0, 5).Select(_ => { var c = Caption(); Tap(tutorial, "Next_Clicked_2"); return c; }).ToList();
        Assert.Equal(["Navigation", "Offline Maps", "Logs", "Tools", "Tools"], steps.Select(c => c[..c.IndexOf(':')]));
        Tap(tutorial, "Previous_Clicked_1");
        Assert.StartsWith("Logs", Caption());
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
    }
}
