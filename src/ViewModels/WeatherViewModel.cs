/*
 * Takes a latitude, longitude and day count from Shell navigation query attributes, then fetches
 * an extended forecast and NOAA weather for that point from App.WeatherService.
 * ApplyQueryAttributes must run before InitializeWeatherData; otherwise the fetch uses 0, 0 and 7
 * days.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web;
using BrideZa.Models;
using Microsoft.Maui.Controls;

namespace BrideZa.ViewModels
{
    /// <summary>
    /// Forecast and NOAA zone weather for the place the map was pressed at ("lat", "lng"), over
    /// "days" days.
    /// </summary>
    public class WeatherViewModel : BaseViewModel, IQueryAttributable
    {
        double lat;
        double lng;
        /// <summary>
        /// Stays seven unless the query supplies a "days" value that parses.
        /// </summary>
        int days = 7;

        WeatherEntry weather;
        public WeatherEntry Weather
        {
            get { return weather; }
            set { SetProperty(ref weather, value); }
        }

        NOAAWeather noaaWeather;
        public NOAAWeather NOAAWeather
        {
            get { return noaaWeather; }
            set { SetProperty(ref noaaWeather, value); }
        }

        public WeatherViewModel()
        {
            Title = "Weather";
        }

        /// <summary>
        /// A missing key keeps the field's earlier value, but a present, unparsable lat or lng
        /// becomes 0, because TryParse writes 0 to its out field on failure. days changes only when
        /// parsing succeeds.
        /// </summary>
        public void ApplyQueryAttributes(IDictionary<string, object> query)
        {
            // MapPage writes the numbers with the current culture.
            if (query.TryGetValue("lat", out var latValue))
                double.TryParse(HttpUtility.UrlDecode(latValue as string), NumberStyles.Float, CultureInfo.CurrentCulture, out lat);
            if (query.TryGetValue("lng", out var lngValue))
                double.TryParse(HttpUtility.UrlDecode(lngValue as string), NumberStyles.Float, CultureInfo.CurrentCulture, out lng);
            if (query.TryGetValue("days", out var daysValue) && int.TryParse(HttpUtility.UrlDecode(daysValue as string), out var d))
                days = d;
        }

        public async void InitializeWeatherData()
        {
            try
            {
                IsBusy = true;
                Weather = await App.WeatherService.GetExtendedWeather(lat, lng, days);
                // Runs after the forecast; if the forecast call throws, this call is skipped.
                NOAAWeather = await App.WeatherService.GetNOAAWeather(lat, lng);
            }
            catch (Exception)
            {
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
