/*
 * Builds the view for one announcement card in code. It is a dark frame holding a collapsed
 * expander. The header shows the item's MessageData, and the body holds a button, a disclaimer and
 * the MessageString text. Each binding resolves against the item the card is given. The root field
 * must be set before LoadDataTemplate runs, because the button's Clicked handler comes from it.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace BrideZa.Views;

public partial class AccountTooling : ContentPage
{
	private sealed partial class AnnouncementCardTemplate
	{
		internal AccountTooling root;

		internal object LoadDataTemplate()
		{
			var frame = new Frame
			{
				BackgroundColor = Colors.DarkSlateGray,
				Padding = new OnIdiom<Thickness> { Default = 2, Phone = 1 },
				Margin = new OnIdiom<Thickness> { Default = 2, Phone = 1 },
				CornerRadius = 5f
			};

			// Starting collapsed means only the header row shows until the user expands it.
			var expander = new Expander
			{
				IsExpanded = false
			};

			var headerRow = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				BackgroundColor = Colors.Black,
				Padding = new OnIdiom<Thickness> { Tablet = 2, Phone = 1 }
			};

			// NoWrap keeps a long MessageData on a single header line instead of growing the row.
			var titleLabel = new Label
			{
				LineBreakMode = LineBreakMode.NoWrap,
				FontSize = 18,
				VerticalOptions = LayoutOptions.Center
			};
			titleLabel.SetBinding(Label.TextProperty, new Binding("MessageData"));
			headerRow.Children.Add(titleLabel);

			var expandLabel = new Label
			{
				Text = "Expand",
				HorizontalOptions = LayoutOptions.EndAndExpand,
				VerticalOptions = LayoutOptions.Center,
				IsVisible = new OnIdiom<bool> { Phone = false, Default = true }
			};
			headerRow.Children.Add(expandLabel);

			var header = new StackLayout();
			header.Children.Add(headerRow);
			expander.Header = header;

			var body = new StackLayout
			{
				Margin = new OnIdiom<Thickness> { Default = 5, Phone = 3 },
				Spacing = 10,
				BackgroundColor = Colors.Black
			};

			var viewAnnouncementButton = new Button
			{
				Text = "View Announcement",
				HorizontalOptions = LayoutOptions.Center
			};
			// The "." path binds the whole item, so the button carries the item it was built for.
			viewAnnouncementButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
			viewAnnouncementButton.Clicked += root.ViewAnnouncement_Clicked;
			body.Children.Add(viewAnnouncementButton);

			var disclaimerLabel = new Label
			{
				Text = "AI Generated Summary. Use at your own discretion.",
				FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
				HorizontalOptions = LayoutOptions.Center
			};
			body.Children.Add(disclaimerLabel);

			var summaryLabel = new Label();
			summaryLabel.SetBinding(Label.TextProperty, new Binding("MessageString"));
			body.Children.Add(summaryLabel);

			var content = new StackLayout();
			content.Children.Add(body);
			expander.Content = content;

			frame.Content = expander;
			// Each call builds a new tree, so no views are shared between cards.
			return frame;
		}
	}
}
