namespace BrideZa.Views;

/// <summary>
/// One day of the weather forecast; the layout is WeatherDetail.xaml.
/// </summary>
public partial class WeatherDayCard : ContentView
{
    public WeatherDayCard()
    {
        InitializeComponent();
    }
}
