/*
 * Builds a group header row in code: a two-row grid with a thin separator line across the top and,
 * below it, the group's bound Key text on the left and a fixed "Expand" caption on the right, all
 * wrapped in a ViewCell.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace BrideZa.Views
{
    public partial class NewItemPage : ContentPage
    {
        private sealed partial class MapGroupHeaderCell
        {
            /// <summary>
            /// Each call builds a new control tree, so every header row gets its own grid and
            /// labels.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var grid = new Grid
                {
                    BackgroundColor = Colors.DarkSlateGray
                };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                // The Auto column is as wide as the Expand caption, and the Star column gives the
                // key label all remaining width.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2) });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

                var separator = new BoxView
                {
                    Margin = new Thickness(5),
                    BackgroundColor = Colors.WhiteSmoke,
                    HeightRequest = 1.0
                };
                // Spanning both columns makes the separator run the full width of the row.
                Grid.SetColumnSpan(separator, 2);
                Grid.SetRow(separator, 0);
                grid.Children.Add(separator);

                var keyLabel = new Label();
                Grid.SetRow(keyLabel, 1);
                Grid.SetColumn(keyLabel, 0);
                // The "Key" path is resolved against the cell's binding context when it is
                // assigned.
                keyLabel.SetBinding(Label.TextProperty, "Key");
                keyLabel.FontSize = 22.0;
                keyLabel.TextColor = Colors.WhiteSmoke;
                keyLabel.FontAttributes = FontAttributes.Bold;
                keyLabel.HorizontalOptions = LayoutOptions.Start;
                keyLabel.Margin = new Thickness(5, 5, 0, 5);
                grid.Children.Add(keyLabel);

                // The caption text is a constant, not bound, so it reads the same on every header.
                var expandLabel = new Label
                {
                    Text = "Expand",
                    TextColor = Colors.WhiteSmoke,
                    FontSize = 12.0,
                    HorizontalOptions = LayoutOptions.End,
                    Margin = new Thickness(0, 0, 20, 0)
                };
                Grid.SetRow(expandLabel, 1);
                Grid.SetColumn(expandLabel, 1);
                grid.Children.Add(expandLabel);

                return new ViewCell
                {
                    View = grid
                };
            }
        }
    }
}
