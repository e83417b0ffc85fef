/*
 * Builds the item template for a list on the AccountTooling page. Each bound item becomes a dark,
 * rounded Frame holding a vertical stack of three horizontal rows. The first row shows the item's
 * name in bold, with its status beside it in small light-blue text. The second and third rows show
 * the labelled description and notes values. All values are bound by path strings against each
 * item's BindingContext, so a property not named "name", "status", "description" or "notes" leaves
 * its label empty rather than raising an error.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace BrideZa.Views;

public partial class AccountTooling : ContentPage
{
    /// <summary>
    /// The factory lambda runs each time the template is instantiated, so every realized item gets
    /// its own set of controls instead of sharing one tree.
    /// </summary>
    private static DataTemplate CreateItemTemplate()
    {
        return new DataTemplate(() =>
        {
            var label = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            label.SetBinding(Label.TextProperty, "name");

            var label2 = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                TextColor = Colors.LightBlue,
                VerticalOptions = LayoutOptions.Center
            };
            label2.SetBinding(Label.TextProperty, "status");

            var stackLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
            stackLayout.Children.Add(label);
            stackLayout.Children.Add(label2);

            var stackLayout2 = new StackLayout { Orientation = StackOrientation.Horizontal };
            // A DataTrigger matches a single value, so two triggers are needed to hide the
            // description row: one when the value is an empty string, one when it is null. When
            // neither matches, IsVisible falls back to its default of true and the row shows.
            stackLayout2.Triggers.Add(new DataTrigger(typeof(StackLayout))
            {
                Binding = new Binding("description"),
                Value = "",
                Setters = { new Setter { Property = VisualElement.IsVisibleProperty, Value = false } }
            });
            stackLayout2.Triggers.Add(new DataTrigger(typeof(StackLayout))
            {
                Binding = new Binding("description"),
                Value = null,
                Setters = { new Setter { Property = VisualElement.IsVisibleProperty, Value = false } }
            });

            var label3 = new Label
            {
                Text = "Description: ",
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                FontAttributes = FontAttributes.Bold
            };
            stackLayout2.Children.Add(label3);

            var label4 = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            label4.SetBinding(Label.TextProperty, "description");
            stackLayout2.Children.Add(label4);

            var stackLayout3 = new StackLayout { Orientation = StackOrientation.Horizontal };
            // The notes row uses the same pair of triggers as the description row, hiding it for
            // empty or null notes.
            stackLayout3.Triggers.Add(new DataTrigger(typeof(StackLayout))
            {
                Binding = new Binding("notes"),
                Value = "",
                Setters = { new Setter { Property = VisualElement.IsVisibleProperty, Value = false } }
            });
            stackLayout3.Triggers.Add(new DataTrigger(typeof(StackLayout))
            {
                Binding = new Binding("notes"),
                Value = null,
                Setters = { new Setter { Property = VisualElement.IsVisibleProperty, Value = false } }
            });

            var label5 = new Label
            {
                Text = "Notes: ",
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                FontAttributes = FontAttributes.Bold
            };
            stackLayout3.Children.Add(label5);

            // WordWrap lets long notes run over several lines; the description label keeps the
            // default line breaking.
            var label6 = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                LineBreakMode = LineBreakMode.WordWrap,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            label6.SetBinding(Label.TextProperty, "notes");
            stackLayout3.Children.Add(label6);

            // Stacks the name, description and notes rows vertically, 5 units apart.
            var stackLayout4 = new StackLayout { Spacing = 5.0 };
            stackLayout4.Children.Add(stackLayout);
            stackLayout4.Children.Add(stackLayout2);
            stackLayout4.Children.Add(stackLayout3);

            // Padding of 8 keeps the text off the card's edges, and a margin of 2 separates
            // adjacent cards in the list.
            var frame = new Frame
            {
                BackgroundColor = Colors.DarkSlateGray,
                Padding = new Thickness(8.0),
                Margin = new Thickness(2.0),
                CornerRadius = 3.0f,
                Content = stackLayout4
            };
            return frame;
        });
    }
}
