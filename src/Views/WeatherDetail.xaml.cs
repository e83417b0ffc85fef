/*
 * Gives the weather page a fresh WeatherViewModel and asks it to load weather data each time the
 * page is navigated to.
 */
using BrideZa.ViewModels;

namespace BrideZa.Views
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1822:Mark members as static", Justification = "<Pending>")]
    public partial class WeatherDetail : ContentPage
    {
        public WeatherDetail()
        {
            NavigatedTo += WeatherDetail_NavigatedTo;
            BindingContext = new WeatherViewModel();
            InitializeComponent();
        }

        private void WeatherDetail_NavigatedTo(object sender, NavigatedToEventArgs e)
        {
            // The cast assumes BindingContext is still the view model set in the constructor.
            var vm = (WeatherViewModel)BindingContext;
            vm.InitializeWeatherData();
        }
    }
}
