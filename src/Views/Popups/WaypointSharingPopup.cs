/*
 * Lists waypoints with a Share or Stop Share button on each row and reports the user's pick
 * through a task the caller awaits. Everything is built in the constructor. The data template
 * gives every row its own buttons, but they all complete the same TaskCompletionSource owned by
 * the popup. GetResultAsync exposes that task. It resolves to the tapped waypoint with true for
 * share, the waypoint with false for stop share, or null with false when the popup closes by the
 * header button or by any other means. Only the first outcome counts.
 */
using BrideZa.Models;
using Group = BrideZa.Models.Group;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Maui.Core;
using System.Collections.ObjectModel;

namespace BrideZa.Views.Popups
{
    public class WaypointSharingPopup : BasePopup
    {
        //Private Variables
        private Group _activeGroup;
        private ObservableCollection<Waypoint> _waypointList;
        /// <summary>
        /// Set at most once. All four writers guard with IsCompleted, because calling SetResult on
        /// an already completed TaskCompletionSource throws.
        /// </summary>
        private TaskCompletionSource<(Waypoint waypoint, bool isShared)> _tcs;

        public WaypointSharingPopup(Group activeGroup, ObservableCollection<Waypoint> waypointList)
        {
            _activeGroup = activeGroup;
            // Bound as the list's ItemsSource, so changes its owner makes to this observable
            // collection while the popup is open appear as added or removed rows.
            _waypointList = waypointList;
            _tcs = new TaskCompletionSource<(Waypoint, bool)>();

            // Main Layout
            var mainLayout = new VerticalStackLayout
            {
                Padding = 15,
                BackgroundColor = Colors.DarkSlateGray
            };

            // Header with Title & Close Button
            var headerGrid = new Grid
            {
                Margin = new Thickness(0, 0, 0, 15),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },  // Title column
                    new ColumnDefinition { Width = GridLength.Auto }  // Close button column
                }
            };

            var titleLabel = new Label
            {
                Text = "Share Waypoints",
                FontSize = 22,
                FontAttributes = FontAttributes.Bold,
                TextColor = Colors.White,
                VerticalOptions = LayoutOptions.Center
            };

            var closeButton = new Button
            {
                Text = "Close",
                BackgroundColor = Colors.Black,
                TextColor = Colors.White,
                Padding = new Thickness(10, 5),
                CornerRadius = 5
            };

            closeButton.Clicked += (s, e) =>
            {
                // Setting the default before Close means the Closed hook sees a finished task and
                // skips its own SetResult.
                if (!_tcs.Task.IsCompleted)
                {
                    _tcs.SetResult((null, false));  // Default result if closed without a selection
                }
                // Unlike the row buttons, this closes the popup whether or not the task was
                // already complete.
                Close();
            };

            headerGrid.Add(titleLabel, 0, 0);
            headerGrid.Add(closeButton, 1, 0);

            mainLayout.Add(headerGrid);

            // List Container
            var collectionView = new CollectionView
            {
                ItemsSource = _waypointList,
                SelectionMode = SelectionMode.None,
                BackgroundColor = Colors.Transparent,
                
                EmptyView = new Label
                {        
                    
                    Text = "No waypoints available",
                    TextColor = Colors.White,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    FontSize = 16
                }
            };

            // Called each time the list needs a new row view. The row's BindingContext becomes its
            // Waypoint, and every handler created here captures the popup's one _tcs.
            collectionView.ItemTemplate = new DataTemplate(() =>
            {
                var grid = new Grid
                {
                    Margin = new Thickness(0, 5, 0, 5),

                    RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                }
                }; var frame = new Frame
                {
                    BackgroundColor = Colors.Black,
                    Padding = new Thickness(12),
                    CornerRadius = 5,
                    BorderColor = Colors.Gray
                };

                var mainGrid = new Grid
                {
                    ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },  // Waypoint & description
                    new ColumnDefinition { Width = GridLength.Auto }  // Buttons column
                }
                };

                var textStack = new VerticalStackLayout
                {
                    Spacing = 5
                };

                var tagLabel = new Label
                {
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Colors.White,
                    FontSize = 16
                };
                // Property names are given as strings, so if Name or Description is renamed on the
                // item type the label simply shows nothing.
                tagLabel.SetBinding(Label.TextProperty, "Name");

                var descLabel = new Label
                {
                    MaxLines = 2,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    TextColor = Colors.LightGray,
                    FontSize = 14
                };
                descLabel.SetBinding(Label.TextProperty, "Description");

                textStack.Add(tagLabel);
                textStack.Add(descLabel);

                mainGrid.Add(textStack, 0, 0);

                // Buttons
                var buttonStack = new VerticalStackLayout
                {
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.End
                };

                var shareButton = new Button
                {
                    Text = "Share",
                    WidthRequest = 100,
                    BackgroundColor = Colors.DarkSlateBlue,
                    TextColor = Colors.White,
                    Margin = new Thickness(0, 0, 0, 0),
                    CornerRadius = 5
                };

                var removeButton = new Button
                {
                    Text = "Stop Share",
                    WidthRequest = 100,
                    BackgroundColor = Colors.DarkRed,
                    TextColor = Colors.White,
                    Margin = new Thickness(0, 0, 0, 0),
                    CornerRadius = 5
                };


                // The two buttons choose visibility from Shared when the row gets its item, not by
                // binding, so they match the value at that time. A waypoint with Shared true shows
                // only Stop Share, and one with false shows only Share. When the context is not a
                // Waypoint, visibility is left unchanged.
                shareButton.BindingContextChanged += (sender, e) =>
                {
                    var button = sender as Button;
                    var waypoint = button?.BindingContext as Waypoint;
                    if (waypoint != null)
                    {
                        button.IsVisible = !waypoint.Shared;  // Hide if already shared
                    }
                };

                removeButton.BindingContextChanged += (sender, e) =>
                {
                    var button = sender as Button;
                    var waypoint = button?.BindingContext as Waypoint;
                    if (waypoint != null)
                    {
                        button.IsVisible = waypoint.Shared;  // Show only if waypoint is shared
                    }
                };
                    

                // Disabling first stops further taps on this button. The result pairs the row's
                // Waypoint with true, and the popup closes only when this tap finished the task.
                shareButton.Clicked += (s, e) =>
                {
                    (s as Button).IsEnabled = false;
                    var waypoint = (s as Button).BindingContext as Waypoint;

                    if (!_tcs.Task.IsCompleted)
                    {
                        _tcs.SetResult((waypoint, true));
                        Close();  // Close popup after selection
                    }
                };
                // Mirrors Share but reports false, so the caller can tell stop share from a
                // dismissal only because the waypoint is not null.
                removeButton.Clicked += (s, e) =>
                {
                    (s as Button).IsEnabled = false;
                    var waypoint = (s as Button).BindingContext as Waypoint;

                    if (!_tcs.Task.IsCompleted)
                    {
                        _tcs.SetResult((waypoint, false));
                        Close();  // Close popup after selection
                    }
                };

                buttonStack.Add(shareButton);
                buttonStack.Add(removeButton);

                mainGrid.Add(buttonStack, 1, 0);

                frame.Content = mainGrid;
                grid.Add(frame, 0, 0);

                // Separator Line
                var separator = new BoxView
                {
                    HeightRequest = 1,
                    Color = Colors.Gray,
                    Margin = new Thickness(DeviceInfo.Idiom == DeviceIdiom.Tablet ? 100 : 30, 5, DeviceInfo.Idiom == DeviceIdiom.Tablet ? 100 : 30, 0), // Adds space between items
                    Opacity = 0.5
                };

                // The separator goes in the card's second row, inset 100 on each side on tablets
                // and 30 on other devices, with a top gap of 5.
                grid.Add(separator, 0, 1);

                return grid;
            });

            mainLayout.Add(collectionView);
            Content = mainLayout;
        }
        //Makes Task available to Share Controls
        public Task<(Waypoint waypoint, bool isShared)> GetResultAsync()
        {
            // Hands out the one task for this popup, so every await on it sees the same result.
            return _tcs.Task;
        }
        /// <summary>
        /// Covers closes that do not pass through a button, such as tapping outside the popup. It
        /// completes the task with null and false so the caller's await returns.
        /// </summary>
        protected override void OnPopupClosed(object sender, PopupClosedEventArgs e)
        {
            base.OnPopupClosed(sender, e);

            if (!_tcs.Task.IsCompleted)
            {
                _tcs.SetResult((null, false));  // Set default value when popup is closed manually
            }
        }
    }

}
