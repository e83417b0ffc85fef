namespace BrideZa.Models
{
    /// <summary>
    /// Visual Crossing timeline answer; stored on a log entry as WeatherBlob
    /// </summary>
    public class WeatherEntry
    {
        public List<Day> days { get; set; } = new List<Day>();
    }

    /// <summary>
    /// One day of the Visual Crossing timeline (datetime "yyyy-MM-dd", sunrise and sunset "HH:mm:ss")
    /// </summary>
    public class Day
    {
        public string datetime { get; set; }
        public string sunrise { get; set; }
        public string sunset { get; set; }
        public string conditions { get; set; }
        public string description { get; set; }
        public string icon { get; set; }
        public double? temp { get; set; }
        public double? feelslike { get; set; }
        public double? tempmin { get; set; }
        public double? tempmax { get; set; }
        public double? humidity { get; set; }
        public double? dew { get; set; }
        public double? precip { get; set; }
        public double? precipprob { get; set; }
        public double? windspeed { get; set; }
        public double? windgust { get; set; }
        public double? winddir { get; set; }
        public double? pressure { get; set; }
        public double? cloudcover { get; set; }
        public double? visibility { get; set; }
        public double? moonphase { get; set; }
        public List<Hour> hours { get; set; } = new List<Hour>();
    }

    /// <summary>
    /// One hour of a timeline day (datetime "HH:mm:ss")
    /// </summary>
    public class Hour
    {
        public string datetime { get; set; }
        public string conditions { get; set; }
        public double? temp { get; set; }
        public double? feelslike { get; set; }
        public double? dew { get; set; }
        public double? humidity { get; set; }
        public double? winddir { get; set; }
        public double? windspeed { get; set; }
        public double? windgust { get; set; }
    }

    /// <summary>
    /// A name and value row for showing weather in a list
    /// </summary>
    public class DisplayWeatherDictionary
    {
        public string WeatherDescriptor { get; set; }
        public string WeatherValue { get; set; }
    }

    /// <summary>
    /// Marine zone forecast from the forecast proxy
    /// </summary>
    public class NOAAWeather
    {
        public string ZoneName { get; set; }
        public string ZoneID { get; set; }
        public string Synopsis { get; set; }
        public List<NOAAWeatherPeriod> WeatherList { get; set; } = new List<NOAAWeatherPeriod>();
    }

    /// <summary>
    /// One forecast period of a marine zone, e.g. "Tonight"
    /// </summary>
    public class NOAAWeatherPeriod
    {
        public string Title { get; set; }
        public string Weather { get; set; }
    }

    /// <summary>
    /// Body posted to the marine forecast proxy
    /// </summary>
    public class NOAAPostRequest
    {
        public double lat { get; set; }
        public double lng { get; set; }
    }
}
