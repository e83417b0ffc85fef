/*
 * Builds an account and groups page in code and loads its data each time the page appears. The
 * constructor lays out the views, makes the view model the binding context and gives each list its
 * item template. OnAppearing subscribes to the view model and starts LoadDataAsync, which runs
 * settings, sign-in state, cached groups and secondary data in order on a background thread.
 * Signed-in users then get a background refresh from the account web service that updates the
 * stored settings and merges pending and confirmed groups. Every change to the view model or the
 * views is sent to the main thread, and OnDisappearing resets the load flags so the next
 * appearance loads again.
 */
using BrideZa.Services;
using BrideZa.Models;
using BrideZa.Services.AWSServices;
using DrasaRo.Delegates;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using System.Collections.ObjectModel;
using Microsoft.Maui.Storage;
using System.Collections.Generic;
using System.ComponentModel;


namespace BrideZa.Views;

public partial class AccountTooling : ContentPage
{
    /// <summary>
    /// The view model is the BindingContext, so the loaders below drive what is shown by setting
    /// its collections and flags (GroupsLoaded, SignedIn, PendingGroupsVisibile) rather than by
    /// touching views.
    /// </summary>
    BrideZa.ViewModels.AccountToolingViewModal vm;
    ISQLiteDatastore _datastore;
    private IAWSInterface _awsInterface;
    private IAccountWebServicesInterface _accountWebServicesService;
    /// <summary>
    /// Time of the last group save in Switch_Toggled. It starts at construction time, so a toggle
    /// within 500 ms of the page being created is not saved.
    /// </summary>
    DateTime lastSave = DateTime.Now;
    Stream? fileStream = null;
    /// <summary>
    /// The field initializer runs once, at construction. The filter is read from the settings then,
    /// or falls back to "All" when the settings or the filter are null, and is put back into
    /// FisheryPicker on each load.
    /// </summary>
    String? pickedItem = App.AppSettings?.AnnouncementFilter ?? "All";
    int count = 5;
    /// <summary>
    /// Gate for Switch_Toggled. LoadDataAsync sets it to true and OnDisappearing sets it back to
    /// false, so toggles outside a loaded appearance are not saved.
    /// </summary>
    private bool delayedStartFinished = false;
    /// <summary>
    /// A new source is made on each appearance and cancelled when the page disappears.
    /// </summary>
    private CancellationTokenSource? _onExitCancellation = null;
    /// <summary>
    /// Set in OnAppearing and cleared in OnDisappearing, so a repeated OnAppearing with no
    /// disappearance between starts no second load.
    /// </summary>
    private bool _isLoading = false;
    /// <summary>
    /// InitializeComponent has to run first, because the template assignments below use the named
    /// views that it creates; before it runs those fields are null.
    /// </summary>
    public AccountTooling(ISQLiteDatastore datastore, IAWSInterface awsInterface, IAccountWebServicesInterface accountWebServicesService, BackgroundGPSDelegate gpsDelegate)
	{
		InitializeComponent();

        _datastore = datastore;
        _awsInterface=awsInterface;
        _accountWebServicesService = accountWebServicesService;

        // The same services go to the view model along with the GPS delegate. Because the view
        // model is the BindingContext, every Binding path in InitializeComponent resolves against
        // it.
        this.BindingContext = this.vm = new BrideZa.ViewModels.AccountToolingViewModal(_datastore, _awsInterface, _accountWebServicesService, gpsDelegate);

        // The lists of the layout get their cards from the builders of the other pieces.
        GroupCollectionView.ItemTemplate = new DataTemplate(new GroupCardTemplate { root = this }.LoadDataTemplate);
        // A DataTemplate built from a factory calls that factory once per item, so each
        // announcement or group gets its own view tree with root pointing back at this page.
        BindableLayout.SetItemTemplate(AnnouncementListView, new DataTemplate(new AnnouncementCardTemplate { root = this }.LoadDataTemplate));
        BindableLayout.SetItemTemplate(ProcessorListView, new DataTemplate(CreateProcessorView));
        BindableLayout.SetItemTemplate(PendingGroupListView, new DataTemplate(CreatePendingGroupView));

        ScrollContainer.IsEnabled = true;
    }

    /// <summary>
    /// One invitation card: the group's name, description and member count, and a Join Group
    /// button that passes the group to JoinGroup_Button_Clicked.
    /// </summary>
    object CreatePendingGroupView()
    {
        // Header of the card: the bold group name and, when the group is public, a "Public" tag.
        var header = new StackLayout { Orientation = StackOrientation.Horizontal, Padding = new Thickness(2) };
        var nameLabel = new Label { LineBreakMode = LineBreakMode.NoWrap, FontSize = 18, VerticalOptions = LayoutOptions.Center, FontAttributes = FontAttributes.Bold };
        nameLabel.SetBinding(Label.TextProperty, "GroupName");
        header.Children.Add(nameLabel);
        var publicLabel = new Label { Text = "Public", VerticalTextAlignment = TextAlignment.Center, Margin = new Thickness(5, 0, 0, 0) };
        // The Public bool of the group drives visibility directly, so private groups show only the
        // name.
        publicLabel.SetBinding(IsVisibleProperty, "Public");
        header.Children.Add(publicLabel);

        var content = new StackLayout { Margin = new Thickness(10), Spacing = 15 };
        var descriptionLabel = new Label { LineBreakMode = LineBreakMode.WordWrap, FontSize = 12, TextColor = Colors.WhiteSmoke, MaxLines = 2 };
        descriptionLabel.SetBinding(Label.TextProperty, "Description");
        content.Children.Add(descriptionLabel);
        var memberCountLabel = new Label { VerticalOptions = LayoutOptions.Center };
        // The count goes through the format string, so a MemberCount of 4 is shown as "Number of
        // Members: 4".
        memberCountLabel.SetBinding(Label.TextProperty, new Binding("MemberCount", stringFormat: "Number of Members: {0}"));
        content.Children.Add(memberCountLabel);
        var joinButton = new Button { Text = "Join Group", HorizontalOptions = LayoutOptions.CenterAndExpand, WidthRequest = 200 };
        // The "." path binds the whole Group of the row, so JoinGroup_Button_Clicked can read the
        // group from the button's CommandParameter.
        joinButton.SetBinding(Button.CommandParameterProperty, ".");
        joinButton.Clicked += JoinGroup_Button_Clicked;
        content.Children.Add(joinButton);

        return new Frame
        {
            BackgroundColor = Colors.DarkSlateGray,
            CornerRadius = 5,
            Content = new CommunityToolkit.Maui.Views.Expander { IsExpanded = true, Header = header, Content = content }
        };
    }



    /// <summary>
    /// The "./" routes push the named page onto the current Shell navigation stack, so the route
    /// has to be registered with Shell.
    /// </summary>
    private async void SignIn_Button_Clicked(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync($"./SignIn");
    }

    private async void SignUp_Button_Clicked(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync($"./SignUp");
    }

    private async void MyAccount_Button_Clicked(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync($"./MyAccount");
    }

    private async void WatchAlarm_Button_Clicked(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync($"./WatchAlarmControlModal");
    }

    /// <summary>
    /// The group goes into the query as JSON. The isNew flag is interpolated through bool.ToString,
    /// so the query carries "isNew=False".
    /// </summary>
    private async void GroupTapGestureRecognizer_Tapped(object sender, EventArgs e)
    {
        // The button's BindingContext is the Group of its list row. The group is passed to the
        // next page as serialized JSON, escaped for the query string.
        var group = (sender as Button).BindingContext as Group;
        string groupString = System.Text.Json.JsonSerializer.Serialize(group);

        await Shell.Current.GoToAsync($"./EditGroup?group={Uri.EscapeDataString(groupString)}&isNew={false}");
    }

    private async void GroupChat_Clicked(object sender, EventArgs e)
    {
        // ChatWindow gets the group in the same escaped-JSON form that EditGroup gets.
        var group = (sender as Button).BindingContext as Group;
        string groupString = System.Text.Json.JsonSerializer.Serialize(group);

        await Shell.Current.GoToAsync($"./ChatWindow?group={Uri.EscapeDataString(groupString)}");
    }


    protected override void OnAppearing()
    {
        base.OnAppearing();
        
        if (_isLoading) return;
        _isLoading = true;
        
        _onExitCancellation = new CancellationTokenSource();
        
        // Removing before adding leaves exactly one subscription, because removing a handler that
        // was never added does nothing.
        vm.PropertyChanged -= ViewModel_PropertyChanged;
        vm.PropertyChanged += ViewModel_PropertyChanged;
        
        // Fire-and-forget: OnAppearing returns at once, and LoadDataAsync catches its own
        // exceptions.
        _ = LoadDataAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Clearing both flags lets the next appearance load again, and blocks group saves from
        // Switch_Toggled until that load sets delayedStartFinished.
        _isLoading = false;
        delayedStartFinished = false;
        
        vm.PropertyChanged -= ViewModel_PropertyChanged;
        
        // The null check covers a disappearance with no earlier appearance, since the source is
        // only made in OnAppearing.
        _onExitCancellation?.Cancel(); 
    }

    /// <summary>
    /// Only null collections are replaced. Existing instances are kept, so views already bound to
    /// them keep their items.
    /// </summary>
    private void EnsureCollectionsInitialized()
    {
        if (vm.GroupList == null) vm.GroupList = new ObservableCollection<Group>();
        if (vm.PendingGroupList == null) vm.PendingGroupList = new ObservableCollection<Group>();
        if (vm.WaypointList == null) vm.WaypointList = new ObservableCollection<Waypoint>();
        if (vm.RouteList == null) vm.RouteList = new ObservableCollection<Route>();
        if (vm.AnnouncementList == null) vm.AnnouncementList = new ObservableCollection<ChatMessage>();
        if (vm.DocumentStoreList == null) vm.DocumentStoreList = new ObservableCollection<FishingDocContainer>();
    }


    private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        
    }


    /// <summary>
    /// Forces a layout pass, then after 100 ms turns the scroll view off for 50 ms and back on, all
    /// on the main thread. Any exception from ForceLayout or the queuing is swallowed.
    /// </summary>
    private void RefreshScrollView()
    {
        try
        {
            ScrollContainer.ForceLayout();
            
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await Task.Delay(100);
                
                ScrollContainer.IsEnabled = false;
                await Task.Delay(50);
                ScrollContainer.IsEnabled = true;
                
            });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Handles the notification the app was opened from. The finally block clears
    /// App.SelectedNotification whatever happens, so each notification is handled at most once,
    /// even when showing it throws or its type matches neither case.
    /// </summary>
    private async Task LoadSelectedNotificationAsync()
    {
        try
        {
            if(App.SelectedNotification != null)
            {
                // The type strings are compared exactly, with case mattering.
                if(App.SelectedNotification.NotificationType == "Announcement" )
                {
                    
                    await DisplayAnnouncementAsync(App.SelectedNotification.NotificationFile);
                }
                else if(App.SelectedNotification.NotificationType == "ChatMessage" )
                {
                    
                    // For a chat notification, NotificationFile holds the GUID of the group to
                    // open.
                    var group = await _datastore.GetGroup(GUID: App.SelectedNotification.NotificationFile);
                    
                    // If the GUID is not in the local datastore, nothing opens and the
                    // notification is still cleared.
                    if(group != null)
                    {
                        var groupString = System.Text.Json.JsonSerializer.Serialize(group);
                        await Shell.Current.GoToAsync($"./ChatWindow?group={Uri.EscapeDataString(groupString)}");
                    }
                }
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            
            App.SelectedNotification = null;
        }
    }

    /// <summary>
    /// The first block is only queued on the main thread and not awaited, so the background load
    /// below can start before the pickers are reset.
    /// </summary>
    private async Task LoadDataAsync()
    {
        try
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                delayedStartFinished = true;
                vm.delayedStartFinished = true;
                // Index 0 is the "5" entry of TotalAnnouncementCount. Setting it fires
                // TotalAnnouncementCount_SelectedIndexChanged.
                TotalAnnouncementCount.SelectedIndex = 0;
                FisheryPicker.SelectedItem = pickedItem;
                // A false GroupsLoaded shows the "Groups Loading..." label and the activity
                // indicator, and hides GroupsContainer through bindings.
                vm.GroupsLoaded = false;
            });
            
            // The steps are awaited one by one because each needs the one before.
            // LoadUserInfoAsync reads App.AppSettings, and LoadGroupsAsync and
            // LoadSecondaryDataAsync read the vm.SignedIn that LoadUserInfoAsync sets.
            await Task.Run(async () =>
            {
                try
                {
                    await LoadAppSettingsAsync();
                    
                    await LoadUserInfoAsync();
                    
                    await LoadGroupsAsync();
                    
                    await LoadSecondaryDataAsync();
                }
                catch (Exception)
                {
                    // If a step throws, GroupsLoaded still goes to true, so the loading label does
                    // not stay on screen.
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        vm.GroupsLoaded = true;
                    });
                }
            });
        }
        catch (Exception)
        {
            // The outer fallback also shows the page as signed out and updates the Sign In button
            // to match.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                
                vm.GroupsLoaded = true;
                vm.SignedIn = false;
                UpdateSignInButtonVisibility();
            });
        }
    }

    /// <summary>
    /// Setting row 1 is loaded only when none is in memory yet. On failure App.AppSettings stays
    /// null, and the later code falls back through ?. defaults.
    /// </summary>
    private async Task LoadAppSettingsAsync()
    {
        try
        {
            if (App.AppSettings == null)
                App.AppSettings = await _datastore.GetSetting(1);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Sign-in state comes only from a non-empty "user_sub" in SecureStorage. A SecureStorage read
    /// that throws counts as signed out.
    /// </summary>
    private async Task LoadUserInfoAsync()
    {
        try
        {
            string? usersub = null;
            try
            {
                usersub = await SecureStorage.GetAsync("user_sub");
            }
            catch (Exception)
            {
            }
            
            var isSignedIn = !string.IsNullOrEmpty(usersub);
            
            // This call is awaited, unlike the other main-thread calls, so vm.SignedIn is set
            // before LoadGroupsAsync checks it.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                vm.SignedIn = isSignedIn;
                if (isSignedIn)
                {
                    vm.UserName = App.AppSettings?.Username ?? "User N/A";
                    vm.VesselName = App.AppSettings?.VesselName ?? "Vessel N/A";
                }
                else
                {
                    vm.UserName = "User N/A";
                    vm.VesselName = "Vessel N/A";
                }
                
                UpdateSignInButtonVisibility();
                // CheckVesselName is async void, so any vessel-name prompt it shows runs on
                // without holding up the load.
                CheckVesselName();
            });
            
            if (isSignedIn)
            {
                // The fuller user info loads in the background and its failures are ignored, so
                // the load goes on to groups straight away.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await vm.LoadUserInfo();
                    }
                    catch (Exception)
                    {
                    }
                });
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Only cached groups whose Members contain the user's sub are kept. For example, with 3 cached
    /// groups of which the user is in 2, GroupList gets 2 rows. With no sub, the list is cleared.
    /// </summary>
    private async Task LoadGroupsAsync()
    {
        try
        {
            var groups = await _datastore.GetGroups();
            string? usersub = null;
            try
            {
                usersub = await SecureStorage.GetAsync("user_sub");
            }
            catch (Exception)
            {
            }
            var userGroups = new List<Group>();
            if(!string.IsNullOrEmpty(usersub))
            {
                foreach(var group in groups)
                {
                    try
                    {
                        if(group.Members != null)
                        {
                            if(group.Members.Exists(x => x.GUID == usersub))
                            {
                                userGroups.Add(group);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // A group whose member check throws is deleted from the datastore in the
                        // background, and the loop moves on to the next group.
                        _ = Task.Run(() => _datastore.DeleteGroup(group));
                    }
                }
            }
            
            MainThread.BeginInvokeOnMainThread(() =>
            {
                vm.GroupList.Clear();
                foreach (var item in userGroups)
                {
                    vm.GroupList.Add(item);
                }
                // Expanders start open only for small lists: 2 groups gives true, while 3 or more
                // gives false.
                vm.IsExpandersExpanded = (userGroups.Count < 3);
                vm.GroupsLoaded = true;
            });
            
            // vm.SignedIn was set on the main thread by LoadUserInfoAsync, which awaited it. The
            // online refresh starts only for signed-in users and is not awaited.
            if(vm.SignedIn)
            {
                // The web refresh is not awaited, so LoadDataAsync goes on to secondary data while
                // the groups update.
                _ = Task.Run(async () =>
                {
                    try
                    {


                        await RefreshGroupsOnlineAsync();
                    }
                 
                    catch (Exception)
                    {
                    }
                });
            }
        }
        catch (Exception)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                vm.GroupsLoaded = true;
            });
        }
    }

    /// <summary>
    /// A null result from GetUser leaves everything as it is. Otherwise the user's name, vessel and
    /// GUID overwrite App.AppSettings, which must be non-null here, and are saved before the view
    /// model is updated.
    /// </summary>
    private async Task RefreshGroupsOnlineAsync()
    {
        try
        {
            
            var currentUserInfo = await _accountWebServicesService.GetUser();
            if (currentUserInfo != null)
            {
                
                App.AppSettings.Username = currentUserInfo.User.UserName;
                App.AppSettings.VesselName = currentUserInfo.User.Vessel;
                App.AppSettings.UserSub = currentUserInfo.User.GUID;
                await _datastore.UpdateSetting(App.AppSettings);
                
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    vm.UserName = currentUserInfo.User.UserName;
                    vm.VesselName = currentUserInfo.User.Vessel;
                    vm.SignedIn = true;
                });
                
                
                // Pending groups are worked out first, against GroupList as it is at that point,
                // before this refresh adds any confirmed groups.
                await ProcessPendingGroupsAsync(currentUserInfo);
                
                
                await ProcessConfirmedGroupsAsync(currentUserInfo);
            }

        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// A pending group is dropped when its GUID is already in GroupList. For example, with pending
    /// groups A and B and B already listed, only A shows and PendingGroupsVisibile becomes true.
    /// </summary>
    private async Task ProcessPendingGroupsAsync(GetUserRootClass currentUserInfo)
    {
        if (currentUserInfo.PendingGroups == null) return;
        
        try
        {
            var pendingGroups = new List<Group>();
            foreach (var pendingGroup in currentUserInfo.PendingGroups)
            {
                if (!vm.GroupList.Any(g => g.GUID == pendingGroup.GUID))
                {
                    pendingGroups.Add(pendingGroup);
                }
            }
            
            MainThread.BeginInvokeOnMainThread(() =>
            {
                vm.PendingGroupList.Clear();
                foreach (var group in pendingGroups)
                {
                    vm.PendingGroupList.Add(group);
                }
                vm.PendingGroupsVisibile = pendingGroups.Count > 0;
            });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Each confirmed group is written to the datastore and then merged into GroupList: added when
    /// its GUID is absent, replaced by the result of CopyFromWeb when present. The per-group try
    /// lets one failure skip only that group.
    /// </summary>
    private async Task ProcessConfirmedGroupsAsync(GetUserRootClass currentUserInfo)
    {
        if (currentUserInfo.ConfirmedGroups == null) return;
        
        try
        {
            foreach (var onlineGroup in currentUserInfo.ConfirmedGroups)
            {
                try
                {
                    await _datastore.UpdateGroupFromWeb(onlineGroup);
                    
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        var existingGroup = vm.GroupList.FirstOrDefault(g => g.GUID == onlineGroup.GUID);
                        if (existingGroup == null)
                        {
                            vm.GroupList.Add(onlineGroup);
                        }
                        else
                        {
                            var groupIndex = vm.GroupList.IndexOf(existingGroup);
                            if (groupIndex >= 0)
                            {
                                // Setting the item by index raises a replace change, so the
                                // CollectionView redraws just that row.
                                vm.GroupList[groupIndex] = existingGroup.CopyFromWeb(onlineGroup);
                            }
                        }
                    });
                }
                catch (Exception)
                {
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Announcements are loaded on the main thread. Processor data is fetched only for signed-in
    /// users and is awaited before the notification step starts.
    /// </summary>
    private async Task LoadSecondaryDataAsync()
    {
        try
        {
            
            MainThread.BeginInvokeOnMainThread(() =>
            {
                loadAnnouncement();
            });

            if (vm.SignedIn)
            {
                try
                {
                    await vm.LoadProcessorData();
                }
                catch (Exception)
                {
                }
            }
            
            // Started last and not awaited, after the cached groups are loaded, so a chat
            // notification can find its group in the datastore by GUID.
            _ = Task.Run(async () =>
            {
                try
                {
                    // The notification that opened the app is handled last, after groups are in
                    // the datastore, so a chat notification can find its group by GUID.
                    await LoadSelectedNotificationAsync();
                }
                catch (Exception)
                {
                }
            });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Resets both pickers and opens the delayed-start gate on the main thread, then waits 50 ms.
    /// </summary>
    private async Task LoadBasicUIElements()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            TotalAnnouncementCount.SelectedIndex = 0;
            FisheryPicker.SelectedItem = pickedItem;
            delayedStartFinished = true;
            vm.delayedStartFinished = true; 
        });
        
        await Task.Delay(50);
    }

    /// <summary>
    /// Here sign-in state comes from vm.CheckSignedIn instead of SecureStorage, and the groups are
    /// loaded after the user state is queued.
    /// </summary>
    private async Task LoadUserInfoProgressively()
    {
        try
        {
            if(await vm.CheckSignedIn())
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    vm.SignedIn = true;
                    vm.UserName = App.AppSettings?.Username ?? "User N/A";
                    vm.VesselName = App.AppSettings?.VesselName ?? "Vessel N/A";
                    UpdateSignInButtonVisibility();
                    CheckVesselName();
                });
                
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await vm.LoadUserInfo();
                    }
                    catch (Exception)
                    {
                    }
                });
            }
            else
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    vm.SignedIn = false;
                    vm.UserName = "User N/A";
                    vm.VesselName = "Vessel N/A";
                    UpdateSignInButtonVisibility();
                });
            }
            
            await LoadGroupsProgressively();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Hides the groups while loading, shows the cached groups, then lets signed-in users refresh
    /// them online.
    /// </summary>
    private async Task LoadGroupsProgressively()
    {
        try
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                vm.GroupsLoaded = false;
            });
            
            await LoadCachedGroups();

            
            await RefreshOnlineGroups();
        }
        catch (Exception)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                vm.GroupsLoaded = true;
            });
        }
    }

    /// <summary>
    /// Builds GroupList from the datastore by membership, deletes any group whose member check
    /// throws, and sets the expander and loaded flags the same way LoadGroupsAsync does.
    /// </summary>
    private async Task LoadCachedGroups()
    {
        try
        {
            var groups = await _datastore.GetGroups();
            var usersub = await SecureStorage.GetAsync("user_sub");
            
            var userGroups = new List<Group>();
            foreach(var group in groups)
            {
                try
                {
                    if(group.Members != null)
                    {
                        if(group.Members.Exists(x => x.GUID == usersub))
                        {
                            userGroups.Add(group);
                        }
                    }
                }
                catch (Exception)
                {
                    _ = Task.Run(() => _datastore.DeleteGroup(group));
                }
            }
            
            MainThread.BeginInvokeOnMainThread(() =>
            {
                vm.GroupList.Clear();
                foreach (var item in userGroups)
                {
                    vm.GroupList.Add(item);
                }
                vm.IsExpandersExpanded = (userGroups.Count < 3);
                vm.GroupsLoaded = true;
            });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// After the online merge, the cached list is loaded again, so GroupList ends up matching what
    /// UpdateGroupFromWeb wrote to the datastore.
    /// </summary>
    private async Task RefreshOnlineGroups()
    {
        if (!vm.SignedIn) return;
        
        try
        {
            await LoadOnlineInfoNonBlocking();
            
            await LoadCachedGroups();
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Like RefreshGroupsOnlineAsync: the user's details go into App.AppSettings and the datastore,
    /// then pending groups are worked out, then confirmed groups.
    /// </summary>
    private async Task LoadOnlineInfoNonBlocking()
    {
        try
        {
            var currentUserInfo = await _accountWebServicesService.GetUser();
            if (currentUserInfo != null)
            {
                App.AppSettings.Username = currentUserInfo.User.UserName;
                App.AppSettings.VesselName = currentUserInfo.User.Vessel;
                App.AppSettings.UserSub = currentUserInfo.User.GUID;
                await _datastore.UpdateSetting(App.AppSettings);
                
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    vm.UserName = currentUserInfo.User.UserName;
                    vm.VesselName = currentUserInfo.User.Vessel;
                    vm.SignedIn = true;
                });
                
                await ProcessPendingGroups(currentUserInfo);
                await ProcessConfirmedGroups(currentUserInfo);
            }
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Like ProcessPendingGroupsAsync but with no try of its own, so exceptions reach the caller's
    /// catch.
    /// </summary>
    private async Task ProcessPendingGroups(GetUserRootClass currentUserInfo)
    {
        if (currentUserInfo.PendingGroups == null) return;
        
        var pendingGroups = new List<Group>();
        foreach (var pendingGroup in currentUserInfo.PendingGroups)
        {
            if (!vm.GroupList.Any(g => g.GUID == pendingGroup.GUID))
            {
                pendingGroups.Add(pendingGroup);
            }
        }
        
        MainThread.BeginInvokeOnMainThread(() =>
        {
            vm.PendingGroupList.Clear();
            foreach (var group in pendingGroups)
            {
                vm.PendingGroupList.Add(group);
            }
            vm.PendingGroupsVisibile = pendingGroups.Count > 0;
        });
    }

    /// <summary>
    /// Each group has its own try, so a failed datastore write skips only that group.
    /// </summary>
    private async Task ProcessConfirmedGroups(GetUserRootClass currentUserInfo)
    {
        if (currentUserInfo.ConfirmedGroups == null) return;
        
        foreach (var onlineGroup in currentUserInfo.ConfirmedGroups)
        {
            try
            {
                await _datastore.UpdateGroupFromWeb(onlineGroup);
                
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    var existingGroup = vm.GroupList.FirstOrDefault(g => g.GUID == onlineGroup.GUID);
                    if (existingGroup == null)
                    {
                        vm.GroupList.Add(onlineGroup);
                    }
                    else
                    {
                        var groupIndex = vm.GroupList.IndexOf(existingGroup);
                        if (groupIndex >= 0)
                        {
                            vm.GroupList[groupIndex] = existingGroup.CopyFromWeb(onlineGroup);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
            }
        }
    }

    /// <summary>
    /// In one main-thread batch, shows the page as signed out and loaded and resets the pickers.
    /// </summary>
    private async Task HandleLoadError()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            delayedStartFinished = true;
            vm.delayedStartFinished = true;
            vm.GroupsLoaded = true;
            vm.SignedIn = false;
            UpdateSignInButtonVisibility();
            TotalAnnouncementCount.SelectedIndex = 0;
            FisheryPicker.SelectedItem = pickedItem;
        });
    }


    /// <summary>
    /// Outcomes: SignInError set while signed in shows the button; signed in without the error
    /// hides it; signed out shows it.
    /// </summary>
    private void UpdateSignInButtonVisibility()
    {
        // Show Sign-In button when user is not fully authenticated or when SignInError is true
        if (App.AppSettings?.SignInError == true && vm.SignedIn)
        {
            SignInButton.IsVisible = true;
        }
        else if(vm.SignedIn)
        {
            SignInButton.IsVisible = false;
        }
        else
        {
            SignInButton.IsVisible = true;
        }
    }

    /// <summary>
    /// The prompt shows only when VesselName is exactly "N/A". Cancel or a blank answer does
    /// nothing. On success the name is changed in the view model and in memory in App.AppSettings,
    /// and an error alert shows when the web update fails.
    /// </summary>
    private async void CheckVesselName()
    {

        if ( vm.VesselName  == "N/A" )
        {
            string result = await DisplayPromptAsync("Vessel Name", "Please update your vessel name below.");
            if(!string.IsNullOrWhiteSpace(result))
            {
                bool Changed = await App.AccountWebService.UpdateVessel(result);
                if(Changed)
                {
                    vm.VesselName = result;
                    App.AppSettings.VesselName = result;
                }
                else
                    await DisplayAlert("Error","Could not update vessel name at this time. Please try again later","Ok");
            }
        }
    }

    /// <summary>
    /// Needs "user_UserID" in SecureStorage. The new group has the creator as its only member and
    /// owner, is private, does not share location and is shown on the map, and it goes to EditGroup
    /// with isNew=True.
    /// </summary>
    private async void NewGroup_Clicked(object sender, EventArgs e)
    { 

        var username = await SecureStorage.GetAsync("user_UserID");
        var usersub = await SecureStorage.GetAsync("user_sub");
        if(username == null)
        {
            await DisplayAlert("Error", "Please Sign in first", "Ok");
        }
        else
        {
            var group = new Group()
            {
                GroupName = "New Group",
                Members = new List<GroupMember>()
                {
                    new GroupMember() {UserName = username, GUID = usersub}
                },
                Public = false,
                SharingLocation = false,
                LoadOnMap = true,
                Owner = usersub
            };
            string groupString = System.Text.Json.JsonSerializer.Serialize(group);

            await Shell.Current.GoToAsync($"./EditGroup?group={Uri.EscapeDataString(groupString)}&isNew={true}");
        }

    }

    /// <summary>
    /// Toggles less than 500 ms after the last save are ignored. For example, toggles at 0 ms and
    /// 300 ms save once. A save writes every group in GroupList.
    /// </summary>
    private async void Switch_Toggled(object sender, ToggledEventArgs e)
    {

        TimeSpan span = DateTime.Now - lastSave;
        if (delayedStartFinished && span.TotalMilliseconds > 500)
        {
            lastSave = DateTime.Now;

            try
            {
                    

                for (var i = 0; i < vm.GroupList.Count; i++)
                {
                    // The saves are started but not awaited, so the catch covers only exceptions
                    // thrown before a save task is returned.
                    _ = _datastore.UpdateGroup(vm.GroupList[i]);
                }
            }
            catch (Exception)
            {

            }
        }
    }

    /// <summary>
    /// The group from CommandParameter has to be in GroupList. The flag is set on the list item and
    /// saved before the view model is told about the change and reloads its groups.
    /// </summary>
    private async void StartSharingButton_Clicked(object sender, EventArgs e)
    {
        var group = (Group) ((Button)sender).CommandParameter;
        var index = vm.GroupList.IndexOf(group);
        vm.GroupList[index].SharingLocation = true;
        await _datastore.UpdateGroup(vm.GroupList[index]);
        vm.GroupShareUpdated();
        vm.LoadGroups();
    }

    /// <summary>
    /// The same steps as StartSharingButton_Clicked, with the sharing flag set to false.
    /// </summary>
    private async void StopSharingButton_Clicked(object sender, EventArgs e)
    {
        var group = (Group) ((Button)sender).CommandParameter;
        var index = vm.GroupList.IndexOf(group);
        vm.GroupList[index].SharingLocation = false;
        await _datastore.UpdateGroup(vm.GroupList[index]);
        vm.GroupShareUpdated();
        vm.LoadGroups();
    }

  #region Layout
  /// <summary>
  /// Named views set by InitializeComponent. They are null until it runs, and the constructor and
  /// loaders read them afterwards.
  /// </summary>
  AccountTooling AccountToolingPage;
  ScrollView ScrollContainer;
  Button SignInButton;
  Picker TenderStatusPicker;
  StackLayout ProcessorListView;
  Picker FisheryPicker;
  Picker TotalAnnouncementCount;
  Entry AnnouncementSearchBar;
  StackLayout AnnouncementListView;
  StackLayout GroupsContainer;
  CollectionView GroupCollectionView;
  StackLayout PendingGroupListView;

  /// <summary>
  /// Builds the page layout.
  /// </summary>
  void InitializeComponent()
  {
    AccountToolingPage = this;

    var inverseBooleanConverter = new InverseBooleanConverter();
    Resources = new ResourceDictionary
    {
      { "InverseBooleanConverter", inverseBooleanConverter }
    };
    SetBinding(TitleProperty, new Binding("Title"));

    var aboutItem = new ToolbarItem
    {
      IconImageSource = ImageSource.FromFile("info2.png"),
      Text = "About"
    };
    aboutItem.Clicked += AboutButton;
    ToolbarItems.Add(aboutItem);
    ToolbarItems.Add(new ToolbarItem { Text = "Help", Command = new Command(async () => await Shell.Current.GoToAsync("./TutorialModal")) });
    ToolbarItems.Add(new ToolbarItem { Text = "Troubleshooting", Command = new Command(async () => await Shell.Current.GoToAsync("./LogVisualizationPage")) });

    object? pageBackground = null;
    if (Application.Current is not null)
      Application.Current.Resources.TryGetValue("PageBackgroundColor", out pageBackground);
    var pageBackgroundColor = pageBackground as Color;

    bool isPhone = DeviceInfo.Idiom == DeviceIdiom.Phone;

    #region Account
    var accountTitle = new Label
    {
      Text = "Account",
      FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
      HorizontalOptions = LayoutOptions.CenterAndExpand,
      FontAttributes = FontAttributes.Bold
    };

    var userNameHeader = new StackLayout
    {
      Orientation = StackOrientation.Horizontal,
      HorizontalOptions = LayoutOptions.CenterAndExpand,
      Spacing = 5
    };
    userNameHeader.Children.Add(new Label
    {
      Text = "User Name",
      VerticalOptions = LayoutOptions.CenterAndExpand,
      FontAttributes = FontAttributes.Bold
    });

    var userNameLabel = new Label
    {
      HorizontalOptions = LayoutOptions.CenterAndExpand
    };
    userNameLabel.SetBinding(Label.TextProperty, new Binding("UserName"));

    var vesselHeader = new StackLayout
    {
      Orientation = StackOrientation.Horizontal,
      HorizontalOptions = LayoutOptions.CenterAndExpand,
      Spacing = 5
    };
    vesselHeader.Children.Add(new Label
    {
      Text = "Vessel/Device",
      VerticalOptions = LayoutOptions.CenterAndExpand,
      FontAttributes = FontAttributes.Bold
    });

    var editVesselButton = new Button
    {
      Text = "edit",
      BackgroundColor = Colors.Transparent,
      TextColor = Colors.DarkSlateGray,
      VerticalOptions = LayoutOptions.CenterAndExpand
    };
    editVesselButton.Clicked += EditVessel_Button_Clicked;
    vesselHeader.Children.Add(editVesselButton);

    var vesselNameLabel = new Label
    {
      HorizontalOptions = LayoutOptions.CenterAndExpand
    };
    vesselNameLabel.SetBinding(Label.TextProperty, new Binding("VesselName"));

    var accountDetails = new StackLayout
    {
      Orientation = isPhone ? StackOrientation.Vertical : StackOrientation.Horizontal,
      Spacing = 10
    };
    accountDetails.SetBinding(IsVisibleProperty, new Binding("SignedIn"));
    accountDetails.Children.Add(userNameHeader);
    accountDetails.Children.Add(userNameLabel);
    accountDetails.Children.Add(vesselHeader);
    accountDetails.Children.Add(vesselNameLabel);

    var logOutButton = new Button
    {
      Text = "Log Out",
      WidthRequest = isPhone ? 150 : 220,
      Margin = new Thickness(0, 10, 0, 10)
    };
    logOutButton.Clicked += LogOut_Button_Clicked;
    logOutButton.SetBinding(IsVisibleProperty, new Binding("SignedIn"));

    SignInButton = new Button
    {
      Text = "Sign In",
      WidthRequest = isPhone ? 150 : 220,
      Margin = new Thickness(0, 10, 0, 10)
    };
    SignInButton.Clicked += SignIn_Button_Clicked;
    SignInButton.SetBinding(IsVisibleProperty, new Binding("SignedIn", converter: inverseBooleanConverter));

    var signUpButton = new Button
    {
      Text = "Sign Up",
      WidthRequest = isPhone ? 150 : 220,
      Margin = new Thickness(0, 10, 0, 10)
    };
    signUpButton.Clicked += SignUp_Button_Clicked;
    signUpButton.SetBinding(IsVisibleProperty, new Binding("SignedIn", converter: inverseBooleanConverter));

    var accountButtons = new StackLayout
    {
      Orientation = StackOrientation.Horizontal,
      HorizontalOptions = LayoutOptions.CenterAndExpand,
      Spacing = 15
    };
    var myAccountButton = new Button
    {
      Text = "My Account",
      WidthRequest = isPhone ? 150 : 220,
      Margin = new Thickness(0, 10, 0, 10)
    };
    myAccountButton.Clicked += MyAccount_Button_Clicked;
    myAccountButton.SetBinding(IsVisibleProperty, new Binding("SignedIn"));
    accountButtons.Children.Add(myAccountButton);
    accountButtons.Children.Add(logOutButton);
    accountButtons.Children.Add(SignInButton);
    accountButtons.Children.Add(signUpButton);

    var accountStack = new StackLayout { Spacing = 15 };
    accountStack.Children.Add(accountTitle);
    accountStack.Children.Add(accountDetails);
    accountStack.Children.Add(accountButtons);

    var accountFrame = new Frame
    {
      BackgroundColor = pageBackgroundColor,
      Padding = new Thickness(2),
      CornerRadius = 5,
      Content = accountStack
    };
    #endregion

    #region Processors
    var processorsHeader = new StackLayout
    {
      Orientation = StackOrientation.Horizontal,
      Margin = new Thickness(2)
    };
    processorsHeader.Children.Add(new Label
    {
      Text = "Available Processors",
      FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
      VerticalTextAlignment = TextAlignment.Center,
      HorizontalOptions = LayoutOptions.StartAndExpand,
      FontAttributes = FontAttributes.Bold
    });

    var tenderStatusFilter = new StackLayout
    {
      Orientation = StackOrientation.Horizontal,
      HorizontalOptions = LayoutOptions.CenterAndExpand,
      Spacing = 10
    };
    tenderStatusFilter.Children.Add(new Label
    {
      Text = "Filter by Status:",
      VerticalOptions = LayoutOptions.Center,
      FontAttributes = FontAttributes.Bold
    });

    TenderStatusPicker = new Picker
    {
      WidthRequest = 150,
      VerticalOptions = LayoutOptions.Center
    };
    TenderStatusPicker.SetBinding(Picker.ItemsSourceProperty, new Binding("TenderStatusOptions"));
    TenderStatusPicker.SetBinding(Picker.SelectedItemProperty, new Binding("SelectedTenderStatus", BindingMode.TwoWay));
    tenderStatusFilter.Children.Add(TenderStatusPicker);

    var processorsLoadingLabel = new Label
    {
      Text = "Processors Loading...",
      HorizontalOptions = LayoutOptions.Center,
      FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
    };
    processorsLoadingLabel.SetBinding(IsVisibleProperty, new Binding("ProcessorsLoaded", converter: inverseBooleanConverter));

    ProcessorListView = new StackLayout
    {
      BackgroundColor = Colors.Black,
      Spacing = 1
    };
    ProcessorListView.SetBinding(BindableLayout.ItemsSourceProperty, new Binding("ProcessorList"));

    var processorListFrame = new Frame
    {
      BorderColor = Colors.Gray,
      CornerRadius = 5,
      Padding = new Thickness(1),
      Content = ProcessorListView
    };
    processorListFrame.SetBinding(IsVisibleProperty, new Binding("ProcessorsLoaded"));

    var processorsStack = new StackLayout { Spacing = 15 };
    processorsStack.Children.Add(processorsHeader);
    processorsStack.Children.Add(tenderStatusFilter);
    processorsStack.Children.Add(processorsLoadingLabel);
    processorsStack.Children.Add(processorListFrame);

    var processorsFrame = new Frame
    {
      BackgroundColor = pageBackgroundColor,
      Padding = new Thickness(2),
      CornerRadius = 5,
      Content = processorsStack
    };

    var processorsSection = new StackLayout { Spacing = 5 };
    processorsSection.SetBinding(IsVisibleProperty, new Binding("ProcessorsVisible"));
    processorsSection.Children.Add(processorsFrame);
    #endregion

    #region Announcements
    var announcementsTitle = new Label
    {
      Text = "Recent Announcements",
      FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
      VerticalTextAlignment = TextAlignment.Center,
      HorizontalOptions = LayoutOptions.CenterAndExpand,
      FontAttributes = FontAttributes.Bold
    };

    FisheryPicker = new Picker
    {
      WidthRequest = 250,
      SelectedIndex = 0
    };
    FisheryPicker.SelectedIndexChanged += FisheryPicker_SelectedIndexChanged;
    FisheryPicker.Items.Add("All");
    FisheryPicker.Items.Add("Jalberel Bay");
    FisheryPicker.Items.Add("PWS");
    FisheryPicker.Items.Add("Search");

    TotalAnnouncementCount = new Picker
    {
      MinimumWidthRequest = 100,
      SelectedIndex = 0
    };
    TotalAnnouncementCount.SelectedIndexChanged += TotalAnnouncementCount_SelectedIndexChanged;
    TotalAnnouncementCount.Items.Add("5");
    TotalAnnouncementCount.Items.Add("10");
    TotalAnnouncementCount.Items.Add("20");
    TotalAnnouncementCount.Items.Add("All");

    var announcementFilters = new StackLayout
    {
      Orientation = StackOrientation.Horizontal,
      HorizontalOptions = LayoutOptions.CenterAndExpand,
      Spacing = 15
    };
    announcementFilters.Children.Add(FisheryPicker);
    announcementFilters.Children.Add(TotalAnnouncementCount);

    AnnouncementSearchBar = new Entry
    {
      IsVisible = false,
      Placeholder = "Nushagak/Copper River",
      ClearButtonVisibility = ClearButtonVisibility.WhileEditing,
      IsTextPredictionEnabled = true,
      Margin = new Thickness(0, 5, 0, 10)
    };
    AnnouncementSearchBar.TextChanged += AnnouncementSearch_TextChanged;

    AnnouncementListView = new StackLayout
    {
      BackgroundColor = Colors.Black,
      Spacing = 5
    };
    AnnouncementListView.SetBinding(BindableLayout.ItemsSourceProperty, new Binding("AnnouncementList"));

    var announcementListFrame = new Frame
    {
      BorderColor = Colors.Gray,
      CornerRadius = 5,
      Padding = new Thickness(2),
      Content = AnnouncementListView
    };

    var announcementsStack = new StackLayout
    {
      Spacing = 15,
      BackgroundColor = Colors.Black
    };
    announcementsStack.Children.Add(announcementsTitle);
    announcementsStack.Children.Add(announcementFilters);
    announcementsStack.Children.Add(AnnouncementSearchBar);
    announcementsStack.Children.Add(announcementListFrame);

    var announcementsFrame = new Frame
    {
      BackgroundColor = pageBackgroundColor,
      Padding = new Thickness(2),
      CornerRadius = 5,
      Content = announcementsStack
    };
    #endregion

    #region Documents
    var documentsButton = new Button
    {
      Text = "Documents",
      WidthRequest = isPhone ? 180 : 220,
      VerticalOptions = LayoutOptions.CenterAndExpand
    };
    documentsButton.Clicked += ViewDocumentStorePDF_Clicked;

    var documentsButtons = new StackLayout
    {
      Orientation = StackOrientation.Horizontal,
      HorizontalOptions = LayoutOptions.CenterAndExpand,
      Spacing = 20,
      Margin = new Thickness(5),
      Padding = new Thickness(5),
      Background = Brush.Black
    };
    documentsButtons.Children.Add(documentsButton);

    var documentsStack = new StackLayout { Background = Brush.Black };
    documentsStack.Children.Add(documentsButtons);

    var documentsFrame = new Frame
    {
      BackgroundColor = pageBackgroundColor,
      Padding = new Thickness(1),
      CornerRadius = 5,
      Content = documentsStack
    };
    #endregion

    #region Groups
    var groupsLoadingLabel = new Label
    {
      Text = "Groups Loading...",
      HorizontalOptions = LayoutOptions.Center,
      FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
    };
    groupsLoadingLabel.SetBinding(IsVisibleProperty, new Binding("GroupsLoaded", converter: inverseBooleanConverter));

    var newGroupButton = new Button
    {
      Text = "New Group",
      Padding = new Thickness(2, 2),
      Margin = isPhone ? new Thickness(2) : new Thickness(5),
      HorizontalOptions = LayoutOptions.End
    };
    newGroupButton.Clicked += NewGroup_Clicked;

    var groupsHeader = new StackLayout
    {
      Orientation = StackOrientation.Horizontal,
      Margin = new Thickness(2)
    };
    groupsHeader.Children.Add(new Label
    {
      Text = "Groups",
      FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
      VerticalTextAlignment = TextAlignment.Center,
      HorizontalOptions = LayoutOptions.StartAndExpand,
      FontAttributes = FontAttributes.Bold
    });
    groupsHeader.Children.Add(newGroupButton);

    var locationSharingSwitch = new Switch
    {
      HorizontalOptions = LayoutOptions.End
    };
    locationSharingSwitch.Toggled += BackgroundLocationShareToggled;
    locationSharingSwitch.SetBinding(Switch.IsToggledProperty, new Binding("IsBackgroundLocationSharing"));
    locationSharingSwitch.SetBinding(IsVisibleProperty, new Binding("GroupsLoaded"));

    var groupsActivityIndicator = new ActivityIndicator
    {
      WidthRequest = 30,
      HeightRequest = 30,
      HorizontalOptions = LayoutOptions.End,
      VerticalOptions = LayoutOptions.Center
    };
    groupsActivityIndicator.SetBinding(ActivityIndicator.IsRunningProperty, new Binding("GroupsLoaded", converter: inverseBooleanConverter));
    groupsActivityIndicator.SetBinding(IsVisibleProperty, new Binding("GroupsLoaded", converter: inverseBooleanConverter));

    var locationSharingRow = new HorizontalStackLayout
    {
      IsVisible = false
    };
    locationSharingRow.Children.Add(new Label
    {
      Text = "Background Location Sharing",
      VerticalOptions = LayoutOptions.Center
    });
    locationSharingRow.Children.Add(locationSharingSwitch);
    locationSharingRow.Children.Add(groupsActivityIndicator);

    GroupCollectionView = new CollectionView
    {
      BackgroundColor = Colors.Black,
      SelectionMode = SelectionMode.None
    };
    GroupCollectionView.SetBinding(ItemsView.ItemsSourceProperty, new Binding("GroupList"));

    var groupListFrame = new Frame
    {
      BorderColor = Colors.Gray,
      CornerRadius = 5,
      Padding = new Thickness(1),
      Content = GroupCollectionView
    };

    var groupsStack = new StackLayout { Spacing = 5 };
    groupsStack.Children.Add(groupsHeader);
    groupsStack.Children.Add(locationSharingRow);
    groupsStack.Children.Add(groupListFrame);

    var groupsFrame = new Frame
    {
      BackgroundColor = pageBackgroundColor,
      Padding = new Thickness(1),
      CornerRadius = 5,
      Content = groupsStack
    };

    var signedInGroups = new StackLayout { Spacing = 5 };
    signedInGroups.SetBinding(IsVisibleProperty, new Binding("SignedIn"));
    signedInGroups.Children.Add(groupsFrame);

    PendingGroupListView = new StackLayout
    {
      BackgroundColor = Colors.Black,
      Spacing = 5
    };
    PendingGroupListView.SetBinding(BindableLayout.ItemsSourceProperty, new Binding("PendingGroupList"));

    var pendingGroupListFrame = new Frame
    {
      BorderColor = Colors.Gray,
      CornerRadius = 5,
      Padding = new Thickness(2),
      Content = PendingGroupListView
    };

    var pendingGroupsStack = new StackLayout { Spacing = 15 };
    pendingGroupsStack.Children.Add(new Label
    {
      Text = "Pending Groups",
      FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
      VerticalTextAlignment = TextAlignment.Center,
      HorizontalOptions = LayoutOptions.CenterAndExpand,
      FontAttributes = FontAttributes.Bold
    });
    pendingGroupsStack.Children.Add(pendingGroupListFrame);

    var pendingGroupsFrame = new Frame
    {
      BackgroundColor = pageBackgroundColor,
      Padding = new Thickness(2),
      CornerRadius = 5,
      Content = pendingGroupsStack
    };

    var pendingGroups = new StackLayout { Spacing = 10 };
    pendingGroups.SetBinding(IsVisibleProperty, new Binding("PendingGroupsVisibile"));
    pendingGroups.Children.Add(pendingGroupsFrame);

    GroupsContainer = new StackLayout { Spacing = 5 };
    GroupsContainer.SetBinding(IsVisibleProperty, new Binding("GroupsLoaded"));
    GroupsContainer.Children.Add(signedInGroups);
    GroupsContainer.Children.Add(pendingGroups);
    #endregion

    var mainStack = new StackLayout
    {
      VerticalOptions = LayoutOptions.FillAndExpand,
      Spacing = 15,
      Padding = new Thickness(2),
      MinimumHeightRequest = 1000
    };
    mainStack.Children.Add(accountFrame);
    mainStack.Children.Add(processorsSection);
    mainStack.Children.Add(announcementsFrame);
    mainStack.Children.Add(documentsFrame);
    mainStack.Children.Add(groupsLoadingLabel);
    mainStack.Children.Add(GroupsContainer);

    ScrollContainer = new ScrollView
    {
      VerticalOptions = LayoutOptions.FillAndExpand,
      HorizontalOptions = LayoutOptions.FillAndExpand,
      VerticalScrollBarVisibility = ScrollBarVisibility.Always,
      MinimumHeightRequest = 5000,
      Content = mainStack
    };

    Content = ScrollContainer;
  }
  #endregion
}
