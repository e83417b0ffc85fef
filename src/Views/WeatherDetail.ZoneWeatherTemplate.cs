/*
 * Builds a DataTemplate for weather entries, each rendered as a square-cornered frame holding an
 * underlined title above the weather text. The labels bind to the item's Title and Weather
 * properties. The frame background comes from a PageBackgroundColor resource, searched first on
 * this page and then on the application.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;

namespace BrideZa.Views
{
    public partial class WeatherDetail : ContentPage
    {
        /// <summary>
        /// The factory lambda runs once per realized item, so each item gets its own labels and
        /// frame.
        /// </summary>
        private DataTemplate CreateWeatherItemTemplate()
        {
            return new DataTemplate(() =>
            {
                var titleLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    TextDecorations = TextDecorations.Underline
                };
                // Resolved against each item's BindingContext, not the page.
                titleLabel.SetBinding(Label.TextProperty, "Title");

                var weatherLabel = new Label();
                weatherLabel.SetBinding(Label.TextProperty, "Weather");

                var frame = new Frame
                {
                    Padding = new Thickness(DeviceInfo.Idiom == DeviceIdiom.Phone ? 1 : 2),
                    CornerRadius = 0f,
                    Content = new StackLayout
                    {
                        Padding = new Thickness(5, 2, 5, 0),
                        Children =
                        {
                            new StackLayout
                            {
                                Orientation = StackOrientation.Vertical,
                                Children = { titleLabel, weatherLabel }
                            }
                        }
                    }
                };

                object background = null;
                // The page's own resources take precedence, and the application lookup runs only
                // when the page lacks the key.
                if (Resources.TryGetValue("PageBackgroundColor", out background)
                    || Application.Current?.Resources.TryGetValue("PageBackgroundColor", out background) == true)
                {
                    // If the resource is not a Color, this assigns null.
                    frame.BackgroundColor = background as Color;
                }

                return frame;
            });
        }
    }
}
