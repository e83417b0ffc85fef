/*
 * Shows the account page: the selected processors, announcements, group cards and pending-invite
 * cards, and routes its buttons to navigation, logout, invite handling and a PDF viewer for the
 * document store. The constructor binds the processor list from App.Processors at once. After two
 * seconds a background task reloads the processor settings and rebinds the list on the main
 * thread. Group cards are built in code, and their buttons share handlers that read the Group from
 * the button's BindingContext. State lives mostly in static App members, which SetPageControls and
 * the invite handler read and change, and WeakReferenceMessenger HomePageMessage broadcasts let
 * other recipients refresh.
 */
namespace BrideZa.Views;

using BrideZa.Config;
using BrideZa.Logging;
using BrideZa.Models;
using BrideZa.Services;
using BrideZa.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using Syncfusion.Maui.PdfViewer;
using Syncfusion.Pdf.Parsing;

/// <summary>
/// This page supports account and group management.
/// </summary>
public partial class AccountTooling : ContentPage
{
  #region Class Constants and member variables  
  #region Other Pages

  /// <summary>
  /// In this file this field is only checked and reset to null before navigating to the sign-up or
  /// sign-in page.
  /// </summary>
  EditVesselPage? EditDevicePage;
  #endregion

  #region Public Properties
  /// <summary>
  /// EditVessel_Button_Clicked sets this to false and passes it to EditVesselPage as the "IsDevice"
  /// navigation parameter.
  /// </summary>
  public bool IsDevice { get; set; }
  public int SelectedProcessorIndex { get; set; } = 0;
  #endregion

  #region Private Properties

  #endregion

  #endregion

  #region Constructor and Initialization
  /// <summary>
  /// Constructs the account page
  /// </summary>
  public AccountTooling()
  {
    InitializeComponent();

	// App.Processors is read when this line runs, so the lazy Where query stays tied to that
	// collection instance. A later reassignment of App.Processors does not reach this binding.
	BindableLayout.SetItemsSource(ProcessorListView, App.Processors.Where(p => p.IsSelected == true));

		// Task.Run keeps the delay and the settings load off the UI thread, so the constructor
		// returns and the page renders with the processors it already has.
		var t = Task.Run(async () =>
		{
      await Task.Delay(2000);
      // Because of ConfigureAwait(false), the rest of this lambda can run on a thread-pool thread.
      // That is why the rebinding below is marshalled to the main thread.
      App.Processors = await Utilities.GetProcessorSettings().ConfigureAwait(false);
      MainThread.BeginInvokeOnMainThread(() =>
      {
        BindableLayout.SetItemsSource(ProcessorListView, App.Processors.Where(p => p.IsSelected == true));
      });
    });

    #region Groups
    // DataTemplate to show each group as a card
    GroupCollectionView.ItemTemplate = new DataTemplate(() =>
    {
      // The factory runs once per displayed item, so every card gets its own controls, and each
      // binding resolves against that item's Group.
      var nameLabel = new Label
      {
        FontAttributes = FontAttributes.Bold,
        TextColor = Colors.DarkBlue,
        VerticalOptions = LayoutOptions.Center
      };
      nameLabel.SetBinding(Label.TextProperty, new Binding("GroupName"));

      var creatorLabel = new Label
      {
        FontSize = 12,
        TextColor = Colors.Gray,
        Margin = new Thickness(0, 5, 0, 0),
        VerticalOptions = LayoutOptions.Center
      };
      // DateTime.Now.Year is added to the format string when the card is created, not read from
      // the group. A card therefore shows the creator's FullName followed by the current year.
      creatorLabel.SetBinding(Label.TextProperty, new Binding("CreatedBy.FullName",
          stringFormat: "Created by: {0} " + DateTime.Now.Year));


      var memberCountLabel = new Label
      {
        FontSize = 12,
        TextColor = Colors.Gray,
        Margin = new Thickness(0, 5, 0, 0),
        VerticalOptions = LayoutOptions.Center

      };
      // A group whose MemberCount is 3 renders as "Member Count: 3".
      memberCountLabel.SetBinding(Label.TextProperty, new Binding("MemberCount",
          stringFormat: "Member Count: {0}"));


      var leftStack = new StackLayout
      {
        Orientation = StackOrientation.Horizontal,
        HorizontalOptions = LayoutOptions.Center,
        VerticalOptions = LayoutOptions.Center,
        Spacing = 5
      };

      leftStack.Children.Add(nameLabel);
      leftStack.Children.Add(creatorLabel);
      leftStack.Children.Add(memberCountLabel);

      Button deleteButton = new Button()
      {
        Text = "delete",
        BackgroundColor = Colors.Transparent,
        TextColor = Colors.DarkSlateGray,
        VerticalOptions = LayoutOptions.Center
      };
      deleteButton.Clicked += DeleteButton_Clicked;
      // The "." path passes the whole Group to the converter, so visibility is decided per group.
      // The pending button below uses a second converter instance built with true.
      deleteButton.SetBinding(IsVisibleProperty, new Binding(".", converter: new GroupAccountTooling_Logic()));

      var pendingButton = new Button()
      {
        Text = "pending",
        BackgroundColor = Colors.Transparent,
        TextColor = Colors.DarkSlateGray,
        VerticalOptions = LayoutOptions.Center
      };
      // In this template the pending button goes to Cancel_Button_Clicked, not to
      // Pending_Button_Clicked as it does in the pending-group template.
      pendingButton.Clicked += Cancel_Button_Clicked;
      pendingButton.SetBinding(IsVisibleProperty, new Binding(".", converter: new GroupAccountTooling_Logic(true)));

      var rightStack = new StackLayout
      {
        Orientation = StackOrientation.Horizontal,
        HorizontalOptions = LayoutOptions.End,
        VerticalOptions = LayoutOptions.Center,
        Spacing = 5
      };
      rightStack.Children.Add(deleteButton);
      rightStack.Children.Add(pendingButton);

      // Two star columns split the card width equally: the text stack sits on the left and the
      // buttons are aligned to the end on the right.
      var grid = new Grid();
      grid.ColumnDefinitions.Add(new ColumnDefinition
      {
        Width = GridLength.Star
      });
      grid.ColumnDefinitions.Add(new ColumnDefinition
      {
        Width = GridLength.Star
      });
      grid.Children.Add(leftStack);
      Grid.SetColumn(leftStack, 0);

      grid.Children.Add(rightStack);
      Grid.SetColumn(rightStack, 1);

      var cardFrame = new Frame
      {
        BorderColor = Colors.Gray,
        CornerRadius = 5,
        Padding = new Thickness(2),
        HorizontalOptions = LayoutOptions.Fill,

        Content = grid
      };
      return new ContentView { Content = cardFrame };
    });


    // This uses the same card layout for PendingGroupListView, but it has no visibility bindings.
    // Here the cancel button goes to Cancel_Button_Clicked and the pending button goes to
    // Pending_Button_Clicked.
    BindableLayout.SetItemTemplate(PendingGroupListView, new DataTemplate(() =>
    {
      var nameLabel = new Label
      {
        FontAttributes = FontAttributes.Bold,
        TextColor = Colors.DarkBlue,
        VerticalOptions = LayoutOptions.Center
      };
      nameLabel.SetBinding(Label.TextProperty, new Binding("GroupName"));

      var creatorLabel = new Label
      {
        FontSize = 12,
        TextColor = Colors.Gray,
        Margin = new Thickness(0, 5, 0, 0),
        VerticalOptions = LayoutOptions.Center
      };
      creatorLabel.SetBinding(Label.TextProperty, new Binding("CreatedBy.FullName",
          stringFormat: "Created by: {0} " + DateTime.Now.Year));


      var memberCountLabel = new Label
      {
        FontSize = 12,
        TextColor = Colors.Gray,
        Margin = new Thickness(0, 5, 0, 0),
        VerticalOptions = LayoutOptions.Center

      };
      memberCountLabel.SetBinding(Label.TextProperty, new Binding("MemberCount",
          stringFormat: "Member Count: {0}"));


      var leftStack = new StackLayout
      {
        Orientation = StackOrientation.Horizontal,
        HorizontalOptions = LayoutOptions.Center,
        VerticalOptions = LayoutOptions.Center,
        Spacing = 5
      };

      leftStack.Children.Add(nameLabel);
      leftStack.Children.Add(creatorLabel);
      leftStack.Children.Add(memberCountLabel);

      var pendingButton = new Button()
      {
        Text = "pending",
        BackgroundColor = Colors.Transparent,
        TextColor = Colors.DarkSlateGray,
        VerticalOptions = LayoutOptions.Center
      };
      // Pending_Button_Clicked switches on button.Text. This button's text is "pending", so a tap
      // takes the accept branch.
      pendingButton.Clicked += Pending_Button_Clicked;
      
      var cancelButton = new Button()
      {
        Text = "cancel",
        BackgroundColor = Colors.Transparent,
        TextColor = Colors.DarkSlateGray,
        VerticalOptions = LayoutOptions.Center
      };
      cancelButton.Clicked += Cancel_Button_Clicked;

      var rightStack = new StackLayout
      {
        Orientation = StackOrientation.Horizontal,
        HorizontalOptions = LayoutOptions.End,
        VerticalOptions = LayoutOptions.Center,
        Spacing = 5
      };
      rightStack.Children.Add(cancelButton);
      rightStack.Children.Add(pendingButton);

      var grid = new Grid();
      grid.ColumnDefinitions.Add(new ColumnDefinition
      {
        Width = GridLength.Star
      });
      grid.ColumnDefinitions.Add(new ColumnDefinition
      {
        Width = GridLength.Star
      });
      grid.Children.Add(leftStack);
      Grid.SetColumn(leftStack, 0);

      grid.Children.Add(rightStack);
      Grid.SetColumn(rightStack, 1);

      var cardFrame = new Frame
      {
        BorderColor = Colors.Gray,
        CornerRadius = 5,
        Padding = new Thickness(2),
        HorizontalOptions = LayoutOptions.Fill,

        Content = grid
      };
      return new ContentView { Content = cardFrame };
    }));
    #endregion
  }
  #endregion

  #region Event Handlers

  void AboutButton(object sender, EventArgs e)
  {
    // Dispatch queues the navigation on the page's dispatcher, so the handler returns before the
    // navigation completes.
    Dispatcher.Dispatch(async () => await Shell.Current.GoToAsync(nameof(InfoPage)));
  }

  async void EditVessel_Button_Clicked(Object sender, EventArgs e)
	{
    IsDevice = false;
    string pageString = "avatar=2";
    // The "IsDevice" flag (false) and a DevicePageType string of "avatar=2" are passed as Shell
    // navigation parameters to EditVesselPage.
    Dispatcher.Dispatch(async () => await Shell.Current.GoToAsync(nameof(EditVesselPage), new Dictionary<string, object>{
      {"IsDevice", IsDevice},{"DevicePageType",pageString}}));
  }

  /// <summary>
  /// The steps run in order: log out of the service, clear stored user data, reset the sign-in
  /// flags, then sign in as a guest. Only after that are the two session messages broadcast so
  /// listeners clear and end active sessions.
  /// </summary>
  async void LogOut_Button_Clicked(Object sender, EventArgs e)
  {
    await BrideZaAuthenticationServices.LogoutAsync();
    BrideZaFileHandlingServices.ClearLocalUserData();
    App.SignedIn = false;
    App.LocalUserData = null;
 
    await BrideZaAuthenticationServices.GuestLogin();
    App.Coursegrain = false;
    WeakReferenceMessenger.Default.Send(new HomePageMessage(new BrideZaMessage(MessageType.ActiveSessions_Cleared)));
    WeakReferenceMessenger.Default.Send(new HomePageMessage(new BrideZaMessage(MessageType.EndAllActiveSessions)));
  }

  /// <summary>
  /// Sets the button label from App.SignedIn each time the binding context changes: "Sign In" for a
  /// guest, "Edit Account" once signed in.
  /// </summary>
  private void BindingContext_Changed(Object sender, EventArgs e)
  {
    if (!App.SignedIn)
    {
      SignInButton.Text = "Sign In";
    }
    else
    {
      SignInButton.Text = "Edit Account";
    }

  }

  async void SignUp_Button_Clicked(Object sender, EventArgs e)
  {
    GotoSignUpPage();
  }

  async void SignIn_Button_Clicked(Object sender, EventArgs e)
  {
    GotoSignInPage();
  }
  async void ViewDocumentStorePDF_Clicked(object sender, EventArgs e)
  {
    await OpenDocumentStorePDF();

  }

  #endregion

  #region Vessel callbacks

  /// <summary>
  /// Turning the switch off cancels the token source only when one exists and has not already been
  /// cancelled. Turning it on starts App.ShareBackgroundLocationMethod on the thread pool without
  /// awaiting it.
  /// </summary>
  private void BackgroundLocationShareToggled(object sender, ToggledEventArgs e)
	{
		if (!e.Value)
		{
			if(App.ShareBackgroundLocationTaskTokenSource is not null && !App.ShareBackgroundLocationTaskTokenSource.IsCancellationRequested)
				App.ShareBackgroundLocationTaskTokenSource.Cancel();
		}
		else
			Task.Run(async () => await App.ShareBackgroundLocationMethod());
	}
  /// <summary>
  /// This handler is called when the picker selection is changed. It re-initializes
  /// the page controls.
  /// </summary>
  async void SessionPicker_SelectedIndexChanged(object? sender, EventArgs e)
	{
		SetPageControls();  // This re-initializes the page to the current sessions
  }
	#endregion

	#region Picker Handlers



	void FisheryPicker_SelectedIndexChanged(object sender, EventArgs e)
	{
		  // The picker index is zero-based and Fishery starts at 1. "All" at index 0 maps to
		  // (Fishery)1, and "Jalberel Bay" at index 1 maps to (Fishery)2. SetPageControls applies
		  // the inverse mapping.
		  App.SelectedFishery = (Fishery)(FisheryPicker.SelectedIndex + 1); // +1 for enumeration
	}


	#endregion

	#region Private Methods

  /// <summary>
  /// Refreshes the processor and announcement controls.
  /// </summary>
  private void SetPageControls()
  {
    #region Processors

		//Update processor list
		Processor? localUserProcessorsObject = App.LocalUserData?.Processors;
		// Passing by ref lets AddDefaultProcessors replace App.Processors itself. The user's
		// processors are null when there is no local user data.
		BrideZaFileHandlingServices.AddDefaultProcessors(ref App.Processors, localUserProcessorsObject);

		//process processor tendered status
		foreach (Processor processor in App.Processors)
		{
			// One packet is built per processor. It carries that processor along with the shared
			// announcement, subscription, fishery and debug state, and the same packet goes out
			// with all three message types.
			UpdateHomePageObservableDataPackage updatePacket = new(
			App.Announcements,
			processor,
			App.Processors,
			App.ActiveSubscriptions,
			App.SelectedAnnouncementButtonType,
			App.SelectedFishery,
			App.Debug);
			WeakReferenceMessenger.Default.Send(new HomePageMessage(new BrideZaMessage(MessageType.ProcessorStatus_Tendered, updatePacket)));
			WeakReferenceMessenger.Default.Send(new HomePageMessage(new BrideZaMessage(MessageType.ProcessorStatus_NotTendered, updatePacket)));
			WeakReferenceMessenger.Default.Send(new HomePageMessage(new BrideZaMessage(MessageType.NewTenderData, updatePacket)));
		}
		// The list is rebound here because AddDefaultProcessors may have swapped in a new
		// App.Processors instance.
		BindableLayout.SetItemsSource(ProcessorListView, App.Processors.Where(p => p.IsSelected == true));

		#endregion
		#region Announcements

		BindableLayout.SetItemsSource(AnnouncementListView, App.Announcements.Where(r => r.DisplayPriority == true));
		// Resets the announcement-count picker to its first entry each time the controls are
		// refreshed.
		TotalAnnouncementCount.SelectedIndex = 0;
    // When this changes the index, FisheryPicker_SelectedIndexChanged fires and writes the same
    // fishery back to App.SelectedFishery.
    FisheryPicker.SelectedIndex =(int) App.SelectedFishery-1; // -1 for enumeration

    #endregion
  }

  #endregion

  #region MVVM Command Methods
  public async void NewGroup_Clicked(object sender, EventArgs e)
  {
    // Opens GroupDetailsPage in NewGroup mode through a Shell navigation parameter.
    await Shell.Current.GoToAsync(nameof(GroupDetailsPage), new Dictionary<string, object>{
      { "GroupDetailsMode", GroupDetailsMode.NewGroup}});
  }
  #endregion

  #region ListView EventHandlers
  private void AnnouncementSearch_TextChanged(object sender, TextChangedEventArgs e)
  { 
  }

  private async void CancelButton_Clicked(object sender, EventArgs e)
  {
    // This acts only while the search bar is shown and editable. It then hides the bar, locks it,
    // clears its text and scrolls back to the top of the announcement list.
    if (AnnouncementSearchBar.IsVisible && !AnnouncementSearchBar.IsReadOnly)
    {
      AnnouncementSearchBar.IsVisible = false;
      AnnouncementSearchBar.IsReadOnly = true;
      AnnouncementSearchBar.Text = String.Empty;

      // The scroll is queued on the main thread, so it runs after this handler has finished
      // changing the search bar.
      MainThread.BeginInvokeOnMainThread(async () =>
      {

        await ScrollContainer.ScrollToAsync(AnnouncementListView, ScrollToPosition.Start, false);
      });
    }
  }
  #endregion

  #region Listview Events
  private async void DeleteButton_Clicked(object? sender, EventArgs e)
  {
    // The sender must be a Button bound to a Group. Any other sender or binding context throws
    // NullReferenceException.
    if (sender is Button button
        && button.BindingContext is Group group)
    {
      bool sendMessage = await Utilities.DisplayAlert("Delete Group", "You are about to delete this group.", ["Accept","Cancel"]);
      if (sendMessage)
      {
      }
    }
    else throw new NullReferenceException();
  }

  /// <summary>
  /// Asks the user to confirm cancelling the group invitation.
  /// </summary>
  /// <param name="sender">A Button object</param>
  /// <param name="e"></param>
  /// <exception cref="NullReferenceException"></exception>
  private async void Cancel_Button_Clicked(object sender, EventArgs e)
  {
    // Same guard as the delete handler: a Button bound to a Group, or NullReferenceException.
    if (sender is Button button
        && button.BindingContext is Group group)
    {
      bool sendMessage = await Utilities.DisplayAlert(AppResources.CancelInvitationTitle, AppResources.CancelInvitationMessage , ["Accept", "Cancel"]);
      if (sendMessage)
      {
      }
    }
    else throw new NullReferenceException();
  }
  /// <summary>
  /// Accepts or declines the invitation of the pending group, depending on the button text.
  /// </summary>
  /// <param name="sender">A Button object</param>
  /// <param name="e"></param>
  /// <exception cref="ArgumentOutOfRangeException"></exception>
  private async void Pending_Button_Clicked(object sender, EventArgs e)
  {
    // If the group has no GroupID or no invite in App.Invites matches it, the handler does nothing
    // and shows no message.
    if (sender is Button button
      && button.BindingContext is Group group
      && !string.IsNullOrEmpty(group.GroupID)
      && App.Invites.FirstOrDefault(i => i.GroupID == group.GroupID) is Invite invite)
    { 
      // Make sure the user really wants to do this.
      bool sendMessage = await Utilities.DisplayAlert("Accept Invitation", "You are about to accept this invitation", ["Accept","Cancel"]);
      // Choosing Cancel in the alert leaves App.Invites and the invite timer unchanged.
      if (!sendMessage)
      {
        return;
      }
      // Send a message based on the button text.
      switch (button.Text)
      {
        // The branch is chosen by the button's text, not by which template built it. "accept"
        // and "pending" accept the invite, "decline" declines it, and any other text throws.
        case "accept":
        case "pending":
        {
          // Accept it
          sendMessage = await Utilities.AcceptInvite(invite);
          // If the acceptance fails, the invite stays in App.Invites and the timer keeps running.
          if (!sendMessage)
            return;

          // Remove from the list.
          App.Invites.Remove(invite);

          // If this was the last invitation stop the timer
          if (App.Invites is null || App.Invites.Count == 0)
          {
            // The invite timer stops once no invitations remain.
            Utilities.StopInviteTimer();
          }
        }
        break;
        case "decline":
        {
          // Decline it
          sendMessage = await Utilities.DeclineInvite(invite);
          // Only the Remove depends on the decline result. The empty-list check below runs either
          // way, so the timer also stops if the list was already empty.
          if (sendMessage)
            App.Invites.Remove(invite);

            // If this was the last invitation stop the timer
            if (App.Invites is null || App.Invites.Count == 0)
            {
              Utilities.StopInviteTimer();
            }
        }
        break;
        default:
          throw new ArgumentOutOfRangeException();

      }
    }
  }
  #endregion

  #region Private methods
  /// <summary>
  /// Loads the fishery list only when it is empty, downloads and checks the document store, then
  /// packages its files and opens the saved PDF in a modal viewer. Each failure shows an alert and
  /// stops.
  /// </summary>
  public async Task OpenDocumentStorePDF()
  {
    App.IsBusy = true;
    try
    {
      if (App.Fisheries.Count == 0)
      {
        // The spread builds a new collection for App.Fisheries from the fetched fisheries.
        App.Fisheries = [.. await BrideZaFileHandlingServices.GetFisheriesAsync()];
      }

      bool downloadResult = await Utilities.DownloadDocumentStoreAsync();
      /** terminate early if the file was-not-successfully downloaded from S3.
        * Error handler already provided in called method.
        */
      if (downloadResult == false)
      {
        return;
      }



      // check the created document store files and if they are loadable
      bool documentsAreActive = await Utilities.CheckDocumentStoreAsync();

      // If documents are not active inform user and terminate
      if (documentsAreActive == false)
      {
        await this.ShowAlertAsync(
           title: AppResources.DocumentStore,
           message: AppResources.DocumentStoreIsbeingUpdated);
        return;
      }
		}
    catch (Exception ex)
    {
      // Any exception from loading, downloading or checking shows a generic message that includes
      // "Fisheries Summary" and the exception text.
      await this.ShowAlertAsync(
      title: AppResources.DocumentStore,
      message: $"{string.Format(AppResources.DocumentStorePDFErrorMessageGeneric, "Fisheries Summary", ex.Message)}");
      return;
    }
    finally
    {
      // Because this is in finally, the busy flag is cleared on the early returns as well.
      // Packaging and opening the PDF run after the flag is cleared.
      App.IsBusy = false;
    }


 
    bool packageResults = await Utilities.PackageDocumentStoreFilesAsync(); // always returns true


    bool pathExits = await Utilities.CheckUserDocumentStoreFolder();

    // Avoids enter exception "PDF file's path already not exists."
    if (pathExits == false)
    {
      await this.ShowAlertAsync(
          title: "Document Store",
          message: AppResources.DocumentStoreIsbeingUpdated);
      return;
    }
    else
    {
      // Find the saved document store file.
      Document? savedFile = Utilities.GetUserDocumentStore(AppResources.DocumentStore);

      /// Terminate early if the fileName was not found.
      if (savedFile == null)
      {
        await this.ShowAlertAsync(
        title: AppResources.DocumentStore,
        message: AppResources.DocumentStoreIsbeingUpdated);

        return;
      }

      // The path is the document store folder plus a "/" and the saved file's name. The catch
      // below builds the same path for its message.
      string packagedfilePath = Constants.DocumentStoreFolderPath + $"/{savedFile.fileName}";

      /// Terminate early if the file does not exist.
      if (File.Exists(packagedfilePath) == false)
      {
        await this.ShowAlertAsync(
        title: AppResources.DocumentStore,
        message: AppResources.DocumentStoreIsbeingUpdated);

        return;
      }

      try
      {
        Stream stream = File.OpenRead(packagedfilePath);
        // The Syncfusion PdfLoadedDocument constructor parses the stream, so a file that cannot be
        // parsed throws here and reaches the catch before any navigation.
        PdfLoadedDocument loadedDocument = new(stream);

        //This state indicates whether the app is popup a PDF express page now.
        App.IsDocumentStorePopPDFExpressPage = true;

        // The open stream is handed to the modal page. The flag above is set before the push so it
        // is already true while the modal is shown.
        await Navigation.PushModalAsync(new ModalPdfExpressPage(stream)
        {
        });
      }
      catch (Exception ex)
      {
        await this.ShowAlertAsync(
        title: AppResources.DocumentStore,
        message: $"{string.Format(AppResources.DocumentStorePDFErrorMessageOpenFile, Constants.DocumentStoreFolderPath + "/" + savedFile.fileName, ex.Message)}");
        return;
      }
    }

  }

  /// <summary>
  /// Drops the cached EditDevicePage reference before opening the sign-up page.
  /// </summary>
  private async void GotoSignUpPage()
  {
    if (EditDevicePage is not null)
    {
      EditDevicePage = null;
    }

    await Shell.Current.GoToAsync(nameof(SignUpPage));
  }

  /// <summary>
  /// Drops the cached EditDevicePage reference before opening the sign-in page.
  /// </summary>
  private async void GotoSignInPage()
  {
    if (EditDevicePage is not null)
    {
      EditDevicePage = null;
    }

    await Shell.Current.GoToAsync(nameof(SignInPage));
  }
  #endregion
}
