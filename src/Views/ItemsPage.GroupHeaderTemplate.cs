/*
 * Builds a template for a two-column header row: a bound name on the left and a fixed "Display On
 * Map" caption on the right. The static method returns a DataTemplate whose lambda builds a new
 * grid and labels each time a header is created. Only the name label is bound, to a "Name"
 * property on the header's binding context.
 */
using BrideZa.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace BrideZa.Views
{
    public partial class ItemsPage : ContentPage
    {
        private static DataTemplate CreateItemHeaderTemplate()
        {
            // Because the lambda runs once per header, no header shares its grid or labels with
            // another.
            return new DataTemplate(() =>
            {
                // The Star column takes whatever width the caption's Auto column leaves, so a long
                // name is squeezed rather than the caption.
                var grid = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Auto)
                    },
                    Padding = new Thickness(3, 10, 3, 5)
                };

                var nameLabel = new Label
                {
                    FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                    FontAttributes = FontAttributes.Bold,
                    TextDecorations = TextDecorations.Underline,
                    TextColor = Colors.White
                };
                Grid.SetColumn(nameLabel, 0);
                // The path "Name" is resolved against whatever object becomes this header's
                // binding context.
                nameLabel.SetBinding(Label.TextProperty, "Name");
                grid.Children.Add(nameLabel);

                // NoWrap keeps the caption on one line, so the Auto column is as wide as the
                // caption's full text.
                var displayLabel = new Label
                {
                    Text = "Display On Map",
                    LineBreakMode = LineBreakMode.NoWrap,
                    FontSize = 14,
                    VerticalOptions = LayoutOptions.Center,
                    TextColor = Colors.White
                };
                Grid.SetColumn(displayLabel, 1);
                grid.Children.Add(displayLabel);

                return grid;
            });
        }
    }
}
