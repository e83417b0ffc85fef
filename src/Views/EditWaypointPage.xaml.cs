/*
 * Builds a waypoint edit form in code and binds every field to an EditWaypointViewModel, so the
 * view model holds all the edited state. Edits are written back when the page disappears, unless
 * the waypoint was deleted first. The page also runs the delete confirmation, icon choice and
 * group sharing, which opens as an overlay above the form.
 */
using System.Linq;
using System.Runtime.CompilerServices;

using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Platform;
using Microsoft.Maui.Layouts;

using BrideZa.Models;
using BrideZa.ViewModels;

namespace BrideZa.Views;

public partial class EditWaypointPage : ContentPage
{
    private readonly EditWaypointViewModel vm;
    /// <summary>
    /// Set only after a confirmed delete, and read in OnDisappearing to skip the save.
    /// </summary>
    private bool deleted;

    private CollectionView IconCollection;
    private CollectionView SharedGroupsList;
    private CollectionView GroupShareList;
    private StackLayout TidePopupStackLayout;
    private ContentView GroupShareMenuView;
    private ScrollView ScrollControl;

    /// <summary>
    /// Shell hands the "waypoint" query (URL-encoded JSON) to the view model.
    /// </summary>
    public EditWaypointPage()
    {
        InitializeComponent();
        BindingContext = vm = new EditWaypointViewModel();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Edits are stored when the page closes; a deleted waypoint is not saved back.
        if (!deleted)
            vm.SaveWaypoint();
    }

    private async void DeleteWaypoint_Clicked(object sender, EventArgs e)
    {
        // The warning text depends on whether the view model reports that the waypoint is used by
        // a route.
        var message = await vm.CheckDeleteWaypoint()
            ? "This waypoint is part of a route and will be removed from it. Delete it?"
            : "Delete this waypoint?";
        if (await DisplayAlert("Delete Waypoint", message, "Delete", "Cancel"))
        {
            await vm.CleanUpAndDelete();
            // This must be set before navigating back, because leaving the page runs
            // OnDisappearing, which would otherwise save the deleted waypoint.
            deleted = true;
            await Shell.Current.GoToAsync("..");
        }
    }

    private async void ShareWaypointButton_Clicked(object sender, EventArgs e)
    {
        // The groups are fetched again on every tap, so the menu shows the current list.
        GroupShareList.ItemsSource = await vm.SqlDataStore.GetGroups();
        GroupShareMenuView.IsVisible = true;
    }

    private void CloseGroupShare_Tapped(object sender, EventArgs e)
    {
        GroupShareMenuView.IsVisible = false;
    }

    private void Icon_Tapped(object sender, EventArgs e)
    {
        var tappedIcon = ((TappedEventArgs)e).Parameter as LogIcons;

        vm.WaypointEdit.IconSource = tappedIcon.Name;
        // Reloading the options moves the "Current" mark to the chosen icon.
        vm.LoadIconOptions();
    }

    private void GroupShare_Tapped(object sender, EventArgs e)
    {
        vm.ShareWithGroup((Group)((TappedEventArgs)e).Parameter);
        GroupShareMenuView.IsVisible = false;
    }

    private void StopSharingButton_Clicked(object sender, EventArgs e)
    {
        // The Group comes from the CommandParameter of the button in the shared-group row that was
        // tapped.
        vm.StopSharingGroup((Group)((Button)sender).CommandParameter);
    }

    /// <summary>
    /// Both children of the AbsoluteLayout fill the whole area. The hidden share overlay is added
    /// after the form, so it draws on top of it.
    /// </summary>
    private void InitializeComponent()
    {
        var latConverter = new LatConverter();
        var lngConverter = new LngConverter();
        var boolConverter = new InverseBooleanConverter();

        Resources = new ResourceDictionary
        {
            { "latConverter", latConverter },
            { "lngConverter", lngConverter },
            { "boolConverter", boolConverter },
        };

        var pageBackground = Application.Current.Resources["PageBackgroundColor"];

        this.SetBinding(TitleProperty, "WaypointEdit.Name");
        SetValue(VisualElement.BackgroundColorProperty, pageBackground);

        var deleteItem = new ToolbarItem { Text = "Delete" };
        deleteItem.Clicked += DeleteWaypoint_Clicked;
        ToolbarItems.Add(deleteItem);

        // Name, description, tags and map visibility
        var readOnlyLabel = new Label
        {
            Text = "Read Only",
            TextColor = Colors.DarkRed,
            WidthRequest = 100,
            HorizontalTextAlignment = TextAlignment.End,
            HorizontalOptions = LayoutOptions.EndAndExpand,
        };
        readOnlyLabel.SetBinding(VisualElement.IsVisibleProperty, "ReadOnly");

        var nameEntry = new Entry { Placeholder = "Name" };
        nameEntry.SetBinding(InputView.IsReadOnlyProperty, "ReadOnly");
        nameEntry.SetBinding(Entry.TextProperty, "WaypointEdit.Name");

        var descriptionEditor = new Editor
        {
            AutoSize = EditorAutoSizeOption.TextChanges,
            Placeholder = "Description",
        };
        descriptionEditor.SetBinding(InputView.IsReadOnlyProperty, "ReadOnly");
        descriptionEditor.SetBinding(Editor.TextProperty, "WaypointEdit.Description");

        var tagsEntry = new Entry { Placeholder = "Tags" };
        tagsEntry.SetBinding(InputView.IsReadOnlyProperty, "ReadOnly");
        tagsEntry.SetBinding(Entry.TextProperty, "WaypointEdit.Tags");

        var loadOnMapSwitch = new Switch { HorizontalOptions = LayoutOptions.EndAndExpand };
        loadOnMapSwitch.SetBinding(Switch.IsToggledProperty, "WaypointEdit.LoadOnMap");

        var detailsFrame = new Frame
        {
            Padding = 2,
            Content = new StackLayout
            {
                Padding = 2,
                Children =
                {
                    new StackLayout
                    {
                        Orientation = StackOrientation.Vertical,
                        Children = { readOnlyLabel, nameEntry },
                    },
                    descriptionEditor,
                    tagsEntry,
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            new Label { Text = "Display on map", Margin = new Thickness(5, 0, 0, 0) },
                            loadOnMapSwitch,
                        },
                    },
                },
            },
        };
        detailsFrame.SetValue(VisualElement.BackgroundColorProperty, pageBackground);

        // Position
        var latEntry = new Entry
        {
            TextColor = Colors.WhiteSmoke,
            HorizontalOptions = LayoutOptions.EndAndExpand,
        };
        latEntry.SetBinding(InputView.IsReadOnlyProperty, "ReadOnly");
        latEntry.SetBinding(Entry.TextProperty, new Binding("WaypointEdit.Lat", converter: latConverter, converterParameter: "WaypointEdit"));

        var lngEntry = new Entry
        {
            TextColor = Colors.WhiteSmoke,
            HorizontalOptions = LayoutOptions.EndAndExpand,
        };
        lngEntry.SetBinding(InputView.IsReadOnlyProperty, "ReadOnly");
        lngEntry.SetBinding(Entry.TextProperty, new Binding("WaypointEdit.Lng", converter: lngConverter, converterParameter: "WaypointEdit"));

        var positionFrame = new Frame
        {
            Padding = 2,
            Content = new StackLayout
            {
                Padding = 2,
                Children =
                {
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            new Label { Text = "Latitude", VerticalOptions = LayoutOptions.Center },
                            latEntry,
                        },
                    },
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            new Label { Text = "Longitude", VerticalOptions = LayoutOptions.Center },
                            lngEntry,
                        },
                    },
                },
            },
        };
        positionFrame.SetValue(VisualElement.BackgroundColorProperty, pageBackground);

        // Rotation and icon
        var rotationEntry = new Entry
        {
            Keyboard = Keyboard.Numeric,
            HorizontalOptions = LayoutOptions.EndAndExpand,
        };
        rotationEntry.SetBinding(InputView.IsReadOnlyProperty, "ReadOnly");
        rotationEntry.SetBinding(Entry.TextProperty, "WaypointEdit.Rotation");

        IconCollection = new CollectionView
        {
            EmptyView = "No Icons found.",
            ItemSizingStrategy = ItemSizingStrategy.MeasureFirstItem,
            HeightRequest = 250,
            ItemsLayout = new GridItemsLayout(3, ItemsLayoutOrientation.Horizontal),
            ItemTemplate = CreateIconTemplate(),
        };
        IconCollection.SetBinding(ItemsView.ItemsSourceProperty, "Icons");

        var iconFrame = new Frame
        {
            Padding = 2,
            Content = new StackLayout
            {
                Padding = 2,
                Children =
                {
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            new Label { Text = "Rotation" },
                            rotationEntry,
                        },
                    },
                    new Label
                    {
                        Text = "Icon",
                        FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                    },
                    IconCollection,
                },
            },
        };
        iconFrame.SetValue(VisualElement.BackgroundColorProperty, pageBackground);

        // Sharing
        var shareButton = new Button { Text = "Share Waypoint" };
        shareButton.Clicked += ShareWaypointButton_Clicked;
        shareButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("ReadOnly", converter: boolConverter));

        SharedGroupsList = new CollectionView
        {
            EmptyView = "Not shared with any groups.",
            ItemSizingStrategy = ItemSizingStrategy.MeasureFirstItem,
            ItemTemplate = CreateSharedGroupTemplate(),
        };
        SharedGroupsList.SetBinding(ItemsView.ItemsSourceProperty, "SharedGroups");
        SharedGroupsList.SetBinding(VisualElement.IsVisibleProperty, "IsSharedWithGroups");

        var sharingFrame = new Frame
        {
            Padding = 2,
            Content = new StackLayout
            {
                Padding = 2,
                Children =
                {
                    new Label
                    {
                        Text = "Sharing with:",
                        FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                    },
                    SharedGroupsList,
                },
            },
        };
        sharingFrame.SetValue(VisualElement.BackgroundColorProperty, pageBackground);
        sharingFrame.SetBinding(VisualElement.IsVisibleProperty, new Binding("ReadOnly", converter: boolConverter));

        var mainStack = new StackLayout
        {
            Children = { detailsFrame, positionFrame, iconFrame, shareButton, sharingFrame },
        };
        AbsoluteLayout.SetLayoutBounds(mainStack, new Rect(0, 0, 1, 1));
        AbsoluteLayout.SetLayoutFlags(mainStack, AbsoluteLayoutFlags.All);

        // Group share overlay
        var closeLabel = new Label
        {
            Text = "Close",
            HorizontalOptions = LayoutOptions.EndAndExpand,
            TextDecorations = TextDecorations.Underline,
            Margin = new Thickness(0, 5, 5, 0),
            BackgroundColor = Colors.Black,
        };
        var closeTap = new TapGestureRecognizer();
        closeTap.Tapped += CloseGroupShare_Tapped;
        closeLabel.GestureRecognizers.Add(closeTap);

        // The user's groups, filled when Share is tapped; tapping one shares the waypoint with it.
        GroupShareList = new CollectionView { ItemTemplate = CreateGroupShareTemplate() };

        TidePopupStackLayout = new StackLayout
        {
            Orientation = StackOrientation.Vertical,
            Margin = 5,
            Children = { closeLabel, GroupShareList },
        };

        var groupShareFrame = new Frame
        {
            Padding = 2,
            Content = TidePopupStackLayout,
        };
        groupShareFrame.SetValue(VisualElement.BackgroundColorProperty, pageBackground);

        GroupShareMenuView = new ContentView
        {
            WidthRequest = 10000,
            BackgroundColor = Color.FromArgb("#C0808080"),
            Padding = new Thickness(5, 10),
            IsVisible = false,
            Content = groupShareFrame,
        };
        AbsoluteLayout.SetLayoutBounds(GroupShareMenuView, new Rect(0, 0, 1, 1));
        AbsoluteLayout.SetLayoutFlags(GroupShareMenuView, AbsoluteLayoutFlags.All);

        ScrollControl = new ScrollView
        {
            Content = new AbsoluteLayout
            {
                Children = { mainStack, GroupShareMenuView },
            },
        };

        Content = ScrollControl;
    }
}
