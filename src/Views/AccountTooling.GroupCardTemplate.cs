/*
 * Builds in code the visual tree for one group item: a black frame holding an expander whose
 * header shows the group name and status labels, and whose body holds two toggles, the action
 * buttons and a description. Every binding except the expander's resolves against the item's own
 * binding context, so it reads properties such as GroupName, SharingLocation and LoadOnMap from
 * the group object. The expander state and all event handlers come from the owning page in root,
 * so root must be assigned before LoadDataTemplate runs. Margins and button widths change between
 * phone and other idioms.
 */
#nullable disable
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using BrideZa.Services;
using BrideZa.ViewModels;
using CommunityToolkit.Maui.Views;
using CsvHelper;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Syncfusion.Maui.Core;
using System.Linq.Expressions;
using AnimationExtensions = Microsoft.Maui.Controls.AnimationExtensions;
using Switch = Microsoft.Maui.Controls.Switch;

namespace BrideZa.Views;

public partial class AccountTooling : ContentPage
{
	private sealed partial class GroupCardTemplate
	{
		/// <summary>
		/// Owning page; the expander binding uses it as source, the converter lookup reads its
		/// resources, and every handler subscription dereferences it, so a null here fails when the
		/// first handler is attached.
		/// </summary>
		internal AccountTooling root;

		/// <summary>
		/// Builds new controls on every call, so each item gets its own tree; returning object
		/// matches what a DataTemplate factory delegate expects.
		/// </summary>
		internal object LoadDataTemplate()
		{
			// Phone picks the smaller values throughout: margin 1 instead of 2, sharing buttons
			// 300 instead of 500 wide, other buttons 150 instead of 300.
			bool isPhone = DeviceInfo.Idiom == DeviceIdiom.Phone;

			var frame = new Frame
			{
				BackgroundColor = Colors.Black,
				Padding = new Thickness(1d),
				Margin = new Thickness(isPhone ? 1d : 2d),
				CornerRadius = 5f
			};

			var expander = new Expander();
			// With the page as source, the path goes through the page's BindingContext. OneWay
			// means a user expanding one card writes nothing back, while a later change to
			// IsExpandersExpanded resets every card at once.
			expander.SetBinding(Expander.IsExpandedProperty, new Binding("BindingContext.IsExpandersExpanded", BindingMode.OneWay, source: root));

			var header = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				Padding = new Thickness(2d),
				BackgroundColor = Colors.Black
			};

			var groupNameLabel = new Label
			{
				LineBreakMode = LineBreakMode.NoWrap,
				FontSize = 18d,
				VerticalOptions = LayoutOptions.Center,
				FontAttributes = FontAttributes.Bold
			};
			// No source is given, so this path resolves against whatever BindingContext the
			// hosting list assigns to the item.
			groupNameLabel.SetBinding(Label.TextProperty, "GroupName");
			header.Children.Add(groupNameLabel);

			var collapseLabel = new Label
			{
				Text = "Collapse",
				LineBreakMode = LineBreakMode.TailTruncation,
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.EndAndExpand
			};
			collapseLabel.FontSize = Device.GetNamedSize(NamedSize.Micro, collapseLabel.GetType());
			header.Children.Add(collapseLabel);

			var publicLabel = new Label
			{
				Text = "Public",
				VerticalTextAlignment = TextAlignment.Center,
				Margin = new Thickness(5d, 0d, 0d, 0d)
			};
			// The label stays hidden unless the group's Public value is true; the Location Shared
			// label below works the same way with SharingLocation.
			publicLabel.SetBinding(VisualElement.IsVisibleProperty, "Public");
			publicLabel.FontSize = Device.GetNamedSize(NamedSize.Caption, publicLabel.GetType());
			header.Children.Add(publicLabel);

			var locationSharedLabel = new Label
			{
				Text = "Location Shared",
				LineBreakMode = LineBreakMode.WordWrap,
				TextColor = Colors.DarkRed,
				HorizontalOptions = LayoutOptions.End,
				HorizontalTextAlignment = TextAlignment.End,
				VerticalTextAlignment = TextAlignment.Center,
				Margin = new Thickness(5d, 0d, 0d, 0d)
			};
			locationSharedLabel.SetBinding(VisualElement.IsVisibleProperty, "SharingLocation");
			locationSharedLabel.FontSize = Device.GetNamedSize(NamedSize.Caption, locationSharedLabel.GetType());
			header.Children.Add(locationSharedLabel);

			expander.Header = header;

			var content = new StackLayout
			{
				Margin = new Thickness(10d),
				Spacing = 1d,
				BackgroundColor = Colors.Black
			};

			var displayOnMapRow = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				Margin = new Thickness(0d, 10d, 0d, 0d),
				BackgroundColor = Colors.Black
			};
			displayOnMapRow.Children.Add(new Label
			{
				Text = "Display on Map",
				VerticalOptions = LayoutOptions.Center
			});
			var displayOnMapSwitch = new Switch { HorizontalOptions = LayoutOptions.EndAndExpand };
			displayOnMapSwitch.SetBinding(Switch.IsToggledProperty, "LoadOnMap");
			// Both switches share one page handler, which receives the toggled switch as sender;
			// IsToggled binds two-way by default, so toggling also writes LoadOnMap or
			// DisplayCallout back to the group.
			displayOnMapSwitch.Toggled += root.Switch_Toggled;
			displayOnMapRow.Children.Add(displayOnMapSwitch);
			content.Children.Add(displayOnMapRow);

			var showLabelRow = new StackLayout { Orientation = StackOrientation.Horizontal };
			showLabelRow.Children.Add(new Label
			{
				Text = "Show Label",
				VerticalOptions = LayoutOptions.Center
			});
			var showLabelSwitch = new Switch { HorizontalOptions = LayoutOptions.EndAndExpand };
			showLabelSwitch.SetBinding(Switch.IsToggledProperty, "DisplayCallout");
			showLabelSwitch.Toggled += root.Switch_Toggled;
			showLabelRow.Children.Add(showLabelSwitch);
			content.Children.Add(showLabelRow);

			var buttons = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				Spacing = 10d
			};

			// Page resources are tried first and application resources second; if neither defines
			// the key, the application indexer throws.
			var inverseBooleanConverter = (IValueConverter)(root.Resources.TryGetValue("InverseBooleanConverter", out var converter)
				? converter
				: Application.Current.Resources["InverseBooleanConverter"]);

			var startSharingButton = new Button
			{
				Text = "Start Sharing Location",
				WidthRequest = isPhone ? 300d : 500d,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			// The "." path binds the whole group object as CommandParameter, so a Clicked handler
			// can read the group from the sending button without a Command.
			startSharingButton.SetBinding(Button.CommandParameterProperty, ".");
			// Start binds SharingLocation through the converter resolved above, while Stop binds
			// it directly, so the pair can show opposite states from one flag.
			startSharingButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("SharingLocation", converter: inverseBooleanConverter));
			startSharingButton.Clicked += root.StartSharingButton_Clicked;
			buttons.Children.Add(startSharingButton);

			var stopSharingButton = new Button
			{
				Text = "Stop Sharing Location",
				WidthRequest = isPhone ? 300d : 500d,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			stopSharingButton.SetBinding(Button.CommandParameterProperty, ".");
			stopSharingButton.SetBinding(VisualElement.IsVisibleProperty, "SharingLocation");
			stopSharingButton.Clicked += root.StopSharingButton_Clicked;
			buttons.Children.Add(stopSharingButton);

			var groupRow = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				Spacing = 15d
			};

			var editButton = new Button
			{
				Text = "Edit",
				WidthRequest = isPhone ? 150d : 300d
			};
			// Subscribing before the CommandParameter binding is harmless, because the binding
			// applies once the item's BindingContext is set, before any click.
			editButton.Clicked += root.GroupTapGestureRecognizer_Tapped;
			editButton.SetBinding(Button.CommandParameterProperty, ".");
			editButton.HorizontalOptions = LayoutOptions.FillAndExpand;
			groupRow.Children.Add(editButton);

			var enterChatButton = new Button
			{
				Text = "Enter Chat",
				WidthRequest = isPhone ? 150d : 300d,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			enterChatButton.SetBinding(Button.CommandParameterProperty, ".");
			enterChatButton.Clicked += root.GroupChat_Clicked;
			groupRow.Children.Add(enterChatButton);
			buttons.Children.Add(groupRow);

			var shareRow = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				Spacing = 15d
			};

			var shareWaypointButton = new Button
			{
				Text = "Share Waypoint",
				WidthRequest = isPhone ? 150d : 300d,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			shareWaypointButton.SetBinding(Button.CommandParameterProperty, ".");
			shareWaypointButton.Clicked += root.ShareWaypoint_Clicked;
			shareRow.Children.Add(shareWaypointButton);

			var shareRouteButton = new Button
			{
				Text = "Share Route",
				WidthRequest = isPhone ? 150d : 300d,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			shareRouteButton.SetBinding(Button.CommandParameterProperty, ".");
			shareRouteButton.Clicked += root.ShareRoute_Clicked;
			shareRow.Children.Add(shareRouteButton);
			buttons.Children.Add(shareRow);

			content.Children.Add(buttons);

			var descriptionRow = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				Margin = new Thickness(0d, 5d, 0d, 0d)
			};
			// MaxLines of 2 with word wrap keeps long descriptions from growing the card beyond
			// two lines.
			var descriptionLabel = new Label
			{
				LineBreakMode = LineBreakMode.WordWrap,
				FontSize = 12d,
				TextColor = Colors.WhiteSmoke,
				MaxLines = 2
			};
			descriptionLabel.SetBinding(Label.TextProperty, "Description");
			descriptionRow.Children.Add(descriptionLabel);
			content.Children.Add(descriptionRow);

			// The separator is inside the expander content, so it appears only while the card is
			// expanded.
			content.Children.Add(new BoxView
			{
				HeightRequest = 1d,
				Color = Colors.Gray
			});

			// Nesting is frame, then expander, then header and content; the frame's 1-unit padding
			// over a black background forms the thin border.
			expander.Content = content;
			frame.Content = expander;
			return frame;
		}
	}
}
