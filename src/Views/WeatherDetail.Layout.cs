/*
 * Builds the page in code: a non-looping day carousel bound to Weather.days with its indicator,
 * then NOAA zone labels and a bound zone forecast list, all inside a scroll view.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;

namespace BrideZa.Views;

/// <summary>
/// A detail view showing weather information for the marine area in use.
/// </summary>
public partial class WeatherDetail
{
    private IndicatorView indicatorView;
    private StackLayout WeatherLayout;
    private StackLayout NoaaWeatherList;

    private void InitializeComponent()
    {
        Application.Current.Resources.TryGetValue("PageBackgroundColor", out var pageBackground);
        var isPhone = DeviceInfo.Idiom == DeviceIdiom.Phone;
        var isTablet = DeviceInfo.Idiom == DeviceIdiom.Tablet;

        indicatorView = new IndicatorView
        {
            IndicatorsShape = IndicatorShape.Square,
            IndicatorColor = Colors.LightGray,
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, -150, 0, 0)
        };
        indicatorView.SetValue(IndicatorView.SelectedIndicatorColorProperty, pageBackground);

        var dayCarousel = new CarouselView
        {
            IndicatorView = indicatorView,
            Loop = false,
            EmptyView = isPhone || isTablet ? "Downloading weather..." : null,
            ItemTemplate = new DataTemplate(LoadDayTemplate)
        };
        dayCarousel.SetBinding(ItemsView.ItemsSourceProperty, "Weather.days");
        dayCarousel.SetValue(VisualElement.BackgroundColorProperty, pageBackground);

        var titleLabel = new Label
        {
            Text = "NOAA Marine Zone Weather",
            FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
            TextDecorations = TextDecorations.Underline,
            HorizontalOptions = LayoutOptions.CenterAndExpand,
            Margin = new Thickness(isPhone ? 8 : 12)
        };

        var zoneNameLabel = new Label();
        zoneNameLabel.SetBinding(Label.TextProperty, new Binding("NOAAWeather.ZoneName", stringFormat: "Zone: {0}"));

        var zoneIdLabel = new Label();
        zoneIdLabel.SetBinding(Label.TextProperty, new Binding("NOAAWeather.ZoneID", stringFormat: "Zone ID: {0}"));

        var synopsisLabel = new Label();
        synopsisLabel.SetBinding(Label.TextProperty, "NOAAWeather.Synopsis");

        var zoneStack = new StackLayout
        {
            Padding = new Thickness(5, 2, 5, 0),
            Children = { titleLabel, zoneNameLabel, zoneIdLabel, synopsisLabel }
        };

        var zoneFrame = new Frame
        {
            Padding = new Thickness(isPhone ? 1 : 2),
            CornerRadius = 0,
            Content = zoneStack
        };
        zoneFrame.SetValue(VisualElement.BackgroundColorProperty, pageBackground);

        NoaaWeatherList = new StackLayout();
        NoaaWeatherList.SetBinding(BindableLayout.ItemsSourceProperty, "NOAAWeather.WeatherList");
        BindableLayout.SetEmptyView(NoaaWeatherList, "Attempting to gather NOAA Zone weather...");
        BindableLayout.SetItemTemplate(NoaaWeatherList, new DataTemplate(LoadZoneWeatherTemplate));

        WeatherLayout = new StackLayout
        {
            IsVisible = true,
            Children = { zoneFrame, NoaaWeatherList }
        };

        var weatherStack = new StackLayout
        {
            BackgroundColor = Colors.Black,
            Children = { dayCarousel, indicatorView, WeatherLayout }
        };

        var contentStack = new StackLayout
        {
            Children = { weatherStack }
        };
        contentStack.SetValue(VisualElement.BackgroundColorProperty, pageBackground);

        var scrollView = new ScrollView
        {
            Content = contentStack
        };

        SetValue(VisualElement.BackgroundColorProperty, pageBackground);
        Title = "Weather";
        Content = new Grid
        {
            Children = { scrollView }
        };
    }

    private object LoadDayTemplate()
    {
        return new WeatherDayCard();
    }

    private object LoadZoneWeatherTemplate()
    {
        return CreateWeatherItemTemplate().CreateContent();
    }
}
