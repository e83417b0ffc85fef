/*
 * Builds the card that shows one processor: a Frame around a toolkit Expander whose header shows
 * the bound DisplayName and a small expand/collapse hint, and whose body lists the processor's
 * tenders. Every binding resolves against the card's binding context, which must expose
 * DisplayName, IsExpanded, Processor.Description, FilteredTenders and TenderCount. The description
 * hides itself when empty, and a notice appears when TenderCount matches "0".
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;

namespace BrideZa.Views {
	public partial class AccountTooling : global::Microsoft.Maui.Controls.ContentPage {
		object CreateProcessorView ()
		{
			var header = new StackLayout {
				Orientation = StackOrientation.Horizontal,
				Padding = new Thickness (2),
				BackgroundColor = Colors.Black
			};
			var nameLabel = new Label {
				LineBreakMode = LineBreakMode.NoWrap,
				FontSize = 18,
				VerticalOptions = LayoutOptions.Center,
				FontAttributes = FontAttributes.Bold
			};
			// Sets no source, so the label follows the binding context inherited from the
			// enclosing Frame.
			nameLabel.SetBinding (Label.TextProperty, "DisplayName");
			header.Children.Add (nameLabel);
			var toggleLabel = new Label {
				Text = "Expand/Collapse",
				LineBreakMode = LineBreakMode.TailTruncation,
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.EndAndExpand
			};
			toggleLabel.FontSize = Device.GetNamedSize (NamedSize.Micro, toggleLabel.GetType ());
			header.Children.Add (toggleLabel);

			var content = new StackLayout {
				Margin = new Thickness (10),
				Spacing = 5,
				BackgroundColor = Colors.Black
			};

			var descriptionLabel = new Label {
				LineBreakMode = LineBreakMode.WordWrap,
				FontSize = 12,
				TextColor = Colors.WhiteSmoke,
				Margin = new Thickness (0, 0, 0, 10)
			};
			descriptionLabel.SetBinding (Label.TextProperty, "Processor.Description");
			// A DataTrigger matches a single value, so two triggers are needed: one hides the
			// description when it is an empty string, the next when it is null.
			var emptyDescriptionTrigger = new DataTrigger (typeof (Label)) {
				Binding = new Binding ("Processor.Description"),
				Value = ""
			};
			emptyDescriptionTrigger.Setters.Add (new Setter { Property = VisualElement.IsVisibleProperty, Value = false });
			descriptionLabel.Triggers.Add (emptyDescriptionTrigger);
			var missingDescriptionTrigger = new DataTrigger (typeof (Label)) {
				Binding = new Binding ("Processor.Description"),
				Value = null
			};
			missingDescriptionTrigger.Setters.Add (new Setter { Property = VisualElement.IsVisibleProperty, Value = false });
			descriptionLabel.Triggers.Add (missingDescriptionTrigger);
			content.Children.Add (descriptionLabel);

			var tenderList = new StackLayout {
				Spacing = 3
			};
			// BindableLayout makes this StackLayout a non-scrolling repeater, adding one child per
			// item of FilteredTenders.
			tenderList.SetBinding (BindableLayout.ItemsSourceProperty, "FilteredTenders");
			// CreateItemTemplate builds one view per item of FilteredTenders.
			BindableLayout.SetItemTemplate (tenderList, CreateItemTemplate ());
			content.Children.Add (tenderList);

			var noTendersLabel = new Label {
				Text = "No tenders available for this processor with the selected filter.",
				HorizontalOptions = LayoutOptions.Center,
				TextColor = Colors.Gray,
				Margin = new Thickness (0, 10, 0, 0),
				IsVisible = false
			};
			noTendersLabel.FontSize = Device.GetNamedSize (NamedSize.Small, noTendersLabel.GetType ());
			var noTendersTrigger = new DataTrigger (typeof (Label)) {
				Binding = new Binding ("TenderCount"),
				Value = "0"
			};
			noTendersTrigger.Setters.Add (new Setter { Property = VisualElement.IsVisibleProperty, Value = true });
			noTendersLabel.Triggers.Add (noTendersTrigger);
			content.Children.Add (noTendersLabel);

			content.Children.Add (new BoxView {
				HeightRequest = 1,
				Color = Colors.Gray
			});

			var expander = new Expander ();
			// TwoWay, so taps on the header write the new state back to IsExpanded, and changing
			// IsExpanded opens or closes the card.
			expander.SetBinding (Expander.IsExpandedProperty, "IsExpanded", BindingMode.TwoWay);
			expander.Header = header;
			expander.Content = content;

			return new Frame {
				BackgroundColor = Colors.Black,
				Padding = new Thickness (1),
				Margin = DeviceInfo.Idiom == DeviceIdiom.Phone ? new Thickness (1) : new Thickness (2),
				CornerRadius = 5,
				Content = expander
			};
		}
	}
}
