// Stands in for Visual Crossing's timeline API and the marine-forecast proxy (WeatherAPI). data/weather.json holds
// monthly climate records of a few places and the marine zones; a day's weather is drawn deterministically from the
// nearest place's records for that date, with hours following the daily cycle and sun times computed for the point.
using System.Globalization;
using System.Text.Json;

namespace BrideZaServer;

/// <summary>
/// Serves weather made from monthly climate records rather than observations. The timeline endpoint
/// resolves a listed place name or a "lat, lng" pair, takes the nearest place and builds each asked
/// day with Day. Day blends that month's record toward the next and varies it with a seed of place
/// name and date, so a place and date give the same day on each call. Hours follow daily cosine
/// cycles, and sun times come from solar equations for the point. The marine endpoint finds the
/// zone polygon holding a posted point and words six day and night periods from the nearest place's
/// days.
/// </summary>
public class Place
{
    public string Name { get; set; }
    public double Lat { get; set; }
    public double Lng { get; set; }
    public string Timezone { get; set; }
    /// <summary>Per month: tempmax, tempmin (°F), humidity (%), wind (mph), winddir, pressure (mb), cloudcover (%), precipprob (%), precip (in).</summary>
    public double[][] Months { get; set; }
}

public class Zone
{
    public string Id { get; set; }
    public string Name { get; set; }
    public double[][] Polygon { get; set; }
}

public record DayWeather(double TMax, double TMin, double Humidity, double Wind, double Gust, double Dir, double Pressure, double Cloud, double PProb, double Precip);

public static class Weather
{
    static readonly string[] compass = { "N", "NNE", "NE", "ENE", "E", "ESE", "SE", "SSE", "S", "SSW", "SW", "WSW", "W", "WNW", "NW", "NNW" };

    public static void Map(WebApplication app, string dataDir)
    {
        var root = JsonDocument.Parse(File.ReadAllText(Path.Combine(dataDir, "weather.json"))).RootElement;
        var places = root.GetProperty("places").Deserialize<List<Place>>(ServerApp.Read);
        var zones = root.GetProperty("zones").Deserialize<List<Zone>>(ServerApp.Read);
        app.MapGet("/VisualCrossingWebServices/rest/services/timeline/{location}/{start?}/{end?}", (HttpRequest r, string location, string start = null, string end = null) =>
            Timeline(r, places, location, start, end));
        app.MapPost("/weather-proxy", async (HttpRequest r) =>
        {
            var body = await JsonDocument.ParseAsync(r.Body);
            double lat = body.RootElement.GetProperty("lat").GetDouble(), lng = body.RootElement.GetProperty("lng").GetDouble();
            var zone = zones.Find(z => Inside(z.Polygon, lat, lng));
            return zone == null ? Results.Json(new { message = "No marine zone holds this point" }, statusCode: 404) : Marine(zone, Nearest(places, lat, lng));
        });
    }

    static Place Nearest(List<Place> places, double lat, double lng) =>
        places.MinBy(p => Math.Pow(p.Lat - lat, 2) + Math.Pow((p.Lng - lng) * Math.Cos(lat * Math.PI / 180), 2));

    static bool Inside(double[][] polygon, double lat, double lng)
    {
        var inside = false;
        for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
            if ((polygon[i][0] > lat) != (polygon[j][0] > lat)
                && lng < (polygon[j][1] - polygon[i][1]) * (lat - polygon[i][0]) / (polygon[j][0] - polygon[i][0]) + polygon[i][1])
                inside = !inside;
        return inside;
    }

    /// <summary>The place's records for the date (blended toward the next month), varied by a seed of place and date.</summary>
    public static DayWeather Day(Place p, DateTime date)
    {
        var f = (date.Day - 1) / (double)DateTime.DaysInMonth(date.Year, date.Month);
        var m = p.Months[date.Month - 1].Zip(p.Months[date.Month % 12], (a, b) => a + (b - a) * f).ToArray();
        var rnd = new Random(p.Name.Aggregate(date.Year * 400 + date.DayOfYear, (h, c) => h * 31 + c));
        double R(double spread) => (rnd.NextDouble() - 0.5) * 2 * spread;
        double Clamp(double v, double lo, double hi) => Math.Round(Math.Min(hi, Math.Max(lo, v)), 1);
        var cloud = Clamp(m[6] + R(35), 0, 100);
        var pprob = Clamp(m[7] * (0.4 + cloud / 100), 0, 100);
        var precip = rnd.NextDouble() * 100 < pprob ? Math.Round(m[8] * (0.5 + rnd.NextDouble()), 2) : 0;
        var tmax = Math.Round(m[0] + R(4), 1);
        var wind = Math.Round(m[3] * (0.6 + 0.8 * rnd.NextDouble()), 1);
        return new DayWeather(tmax, Math.Min(tmax - 2, Math.Round(m[1] + R(3), 1)), Clamp(m[2] + R(8) + (precip > 0 ? 6 : 0), 25, 100),
            wind, Math.Round(wind * (1.3 + 0.4 * rnd.NextDouble()), 1), Math.Round((m[4] + R(50) + 360) % 360), Math.Round(m[5] + R(8), 1), cloud, pprob, precip);
    }

    static IResult Timeline(HttpRequest r, List<Place> places, string location, string start, string end)
    {
        // Any non-empty key passes here; the real Visual Crossing service rejects keys it does not
        // know.
        if (string.IsNullOrEmpty(r.Query["key"]))
            return Results.Text("No API key or session found. Please verify that your API key parameter is correct.", statusCode: 401);
        // "lat, lng" (either decimal separator; the app formats with the current culture) or a place name.
        var parts = location.Contains(", ") ? location.Split(", ") : location.Split(',');
        double lat, lng;
        // Only a listed place name or a coordinate pair resolves, whereas the real service
        // geocodes free-text addresses.
        var named = places.Find(p => p.Name.Equals(location.Trim(), StringComparison.OrdinalIgnoreCase));
        if (named != null)
            (lat, lng) = (named.Lat, named.Lng);
        else if (parts.Length != 2 || State.Num(parts[0].Trim()) is not double la || State.Num(parts[1].Trim()) is not double lo)
            return Results.Text("Bad API Request:Invalid location parameter value.", statusCode: 400);
        else
            (lat, lng) = (la, lo);
        var place = Nearest(places, lat, lng);
        var zone = TimeZoneInfo.FindSystemTimeZoneById(place.Timezone);
        var today = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, zone).Date;
        // Only today, yesterday, tomorrow and yyyy-MM-dd are read; the real service also takes
        // dynamic periods such as next7days, which fall to DateTime.MinValue here and fail the
        // range check.
        DateTime? Date(string s) => s switch
        {
            null => null, "today" => today, "yesterday" => today.AddDays(-1), "tomorrow" => today.AddDays(1),
            _ => DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.MinValue
        };
        var first = Date(start) ?? today;
        var last = Date(end) ?? (start == null ? today.AddDays(14) : first);
        if (first == DateTime.MinValue || last == DateTime.MinValue || last < first || (last - first).TotalDays > 400)
            return Results.Text("Bad API Request:Invalid date range.", statusCode: 400);
        // unitGroup=base falls back to us here, while the real service answers it in its base
        // units.
        var unit = r.Query["unitGroup"].ToString() is "metric" or "uk" ? r.Query["unitGroup"].ToString() : "us";
        double Temp(double fahrenheit) => Math.Round(unit == "us" ? fahrenheit : (fahrenheit - 32) * 5 / 9, 1);
        double Speed(double mph) => Math.Round(unit == "metric" ? mph * 1.609344 : mph, 1);
        double Depth(double inches) => Math.Round(unit == "us" ? inches : inches * 25.4, 2);
        // Only hours is honoured from include; real responses can also carry current conditions
        // and alerts, which are never added here.
        var withHours = r.Query["include"].ToString().Contains("hours") || string.IsNullOrEmpty(r.Query["include"]);

        var days = new List<object>();
        for (var date = first; date <= last; date = date.AddDays(1))
        {
            var d = Day(place, date);
            var midnight = new DateTimeOffset(date, zone.GetUtcOffset(date));
            var hours = Enumerable.Range(0, 24).Select(h =>
            {
                var temp = (d.TMax + d.TMin) / 2 + (d.TMax - d.TMin) / 2 * Math.Cos(2 * Math.PI * (h - 15) / 24);
                var wind = d.Wind * (0.85 + 0.3 * Math.Sin(2 * Math.PI * (h - 9) / 24));
                var humidity = Math.Min(100, d.Humidity + ((d.TMax + d.TMin) / 2 - temp) * 1.5);
                return (h, temp, wind, humidity, feels: FeelsLike(temp, wind), dew: Dew(temp, humidity));
            }).ToList();
            var (conditions, icon) = Conditions(d, hours.Average(x => x.temp));
            var dayValues = new Dictionary<string, object>
            {
                ["datetime"] = date.ToString("yyyy-MM-dd"), ["datetimeEpoch"] = midnight.ToUnixTimeSeconds(),
                ["tempmax"] = Temp(d.TMax), ["tempmin"] = Temp(d.TMin), ["temp"] = Temp(hours.Average(x => x.temp)),
                ["feelslike"] = Temp(hours.Average(x => x.feels)), ["dew"] = Temp(hours.Average(x => x.dew)), ["humidity"] = d.Humidity,
                ["precip"] = Depth(d.Precip), ["precipprob"] = d.PProb, ["preciptype"] = d.Precip > 0 ? new[] { d.TMax < 34 ? "snow" : "rain" } : null,
                ["windgust"] = Speed(d.Gust), ["windspeed"] = Speed(d.Wind), ["winddir"] = d.Dir, ["pressure"] = d.Pressure, ["cloudcover"] = d.Cloud,
                ["visibility"] = Math.Round((d.Precip > 0 ? 6 : 10) * (unit == "metric" ? 1.609344 : 1), 1),
                ["sunrise"] = Sun(lat, lng, date, zone, true), ["sunset"] = Sun(lat, lng, date, zone, false),
                ["moonphase"] = Math.Round(((date - new DateTime(2000, 1, 6, 18, 14, 0)).TotalDays / 29.530588853 % 1 + 1) % 1, 2),
                ["conditions"] = conditions, ["icon"] = icon, ["source"] = date < today ? "obs" : "fcst",
                ["description"] = $"{conditions} with {compass[(int)Math.Round(d.Dir / 22.5) % 16]} winds around {Speed(d.Wind)}."
            };
            if (withHours)
                dayValues["hours"] = hours.Select(x => new
                {
                    datetime = $"{x.h:00}:00:00", datetimeEpoch = midnight.AddHours(x.h).ToUnixTimeSeconds(), temp = Temp(x.temp), feelslike = Temp(x.feels),
                    humidity = Math.Round(x.humidity, 1), dew = Temp(x.dew), precip = Depth(d.Precip / 24), precipprob = d.PProb, windgust = Speed(x.wind * d.Gust / d.Wind),
                    windspeed = Speed(x.wind), winddir = d.Dir, pressure = d.Pressure, cloudcover = d.Cloud, conditions, icon
                });
            days.Add(dayValues);
        }
        return Results.Json(new
        {
            queryCost = days.Count, latitude = lat, longitude = lng, resolvedAddress = named?.Name ?? FormattableString.Invariant($"{lat},{lng}"),
            address = location, timezone = place.Timezone, tzoffset = zone.GetUtcOffset(first).TotalHours, days
        });
    }

    static (string, string) Conditions(DayWeather d, double temp)
    {
        var sky = d.Cloud >= 90 ? "Overcast" : d.Cloud >= 20 ? "Partially cloudy" : "Clear";
        if (d.Precip > 0)
            return ((temp < 34 ? "Snow, " : "Rain, ") + sky, temp < 34 ? "snow" : "rain");
        return (sky, d.Cloud >= 90 ? "cloudy" : d.Cloud >= 20 ? "partly-cloudy-day" : "clear-day");
    }

    /// <summary>NWS wind chill below 50 °F with wind over 3 mph; otherwise the air temperature.</summary>
    static double FeelsLike(double t, double mph) =>
        t <= 50 && mph > 3 ? 35.74 + 0.6215 * t - 35.75 * Math.Pow(mph, 0.16) + 0.4275 * t * Math.Pow(mph, 0.16) : t;

    /// <summary>Dew point (°F) by the Magnus formula.</summary>
    static double Dew(double f, double humidity)
    {
        var c = (f - 32) * 5 / 9;
        var g = Math.Log(Math.Max(humidity, 1) / 100) + 17.62 * c / (243.12 + c);
        return 243.12 * g / (17.62 - g) * 9 / 5 + 32;
    }

    /// <summary>Local sunrise or sunset "HH:mm:ss" by NOAA's solar equations; null while the sun stays up or down.</summary>
    static string Sun(double lat, double lng, DateTime date, TimeZoneInfo zone, bool rise)
    {
        var g = 2 * Math.PI / 365 * (date.DayOfYear - 1 + 0.5);
        var eqTime = 229.18 * (0.000075 + 0.001868 * Math.Cos(g) - 0.032077 * Math.Sin(g) - 0.014615 * Math.Cos(2 * g) - 0.040849 * Math.Sin(2 * g));
        var decl = 0.006918 - 0.399912 * Math.Cos(g) + 0.070257 * Math.Sin(g) - 0.006758 * Math.Cos(2 * g) + 0.000907 * Math.Sin(2 * g) - 0.002697 * Math.Cos(3 * g) + 0.00148 * Math.Sin(3 * g);
        var phi = lat * Math.PI / 180;
        var cosH = Math.Cos(90.833 * Math.PI / 180) / (Math.Cos(phi) * Math.Cos(decl)) - Math.Tan(phi) * Math.Tan(decl);
        if (Math.Abs(cosH) > 1)
            return null;
        var ha = Math.Acos(cosH) * 180 / Math.PI;
        var utc = DateTime.SpecifyKind(date, DateTimeKind.Utc).AddMinutes(720 - 4 * (lng + (rise ? ha : -ha)) - eqTime);
        return TimeZoneInfo.ConvertTimeFromUtc(utc, zone).ToString("HH:mm:ss");
    }

    /// <summary>The zone forecast (NOAAWeather): today, tonight and the next two days and nights from the place's weather.</summary>
    static IResult Marine(Zone zone, Place place)
    {
        var tz = TimeZoneInfo.FindSystemTimeZoneById(place.Timezone);
        var today = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz).Date;
        var periods = new List<object>();
        for (var i = 0; i < 6; i++)
        {
            var date = today.AddDays(i / 2);
            var d = Day(place, date);
            var night = i % 2 == 1;
            var kt = d.Wind * 0.869 * (night ? 0.8 : 1);
            var rain = d.PProb >= 60 ? " Rain likely." : d.PProb >= 30 ? " Chance of rain." : "";
            periods.Add(new
            {
                Title = i == 0 ? "Today" : i == 1 ? "Tonight" : date.ToString("dddd", CultureInfo.InvariantCulture) + (night ? " Night" : ""),
                Weather = $"{compass[(int)Math.Round(d.Dir / 22.5) % 16]} wind {Math.Max(0, Math.Round(kt / 5) * 5 - 5)} to {Math.Round(kt / 5) * 5 + 5} kt. Seas {Math.Max(1, Math.Round(kt / 4))} ft.{rain}"
            });
        }
        double now = Day(place, today).Pressure, later = Day(place, today.AddDays(2)).Pressure;
        var trend = later - now > 2 ? "rising" : now - later > 2 ? "falling" : "steady";
        return Results.Json(new
        {
            ZoneName = zone.Name, ZoneID = zone.Id,
            Synopsis = $"Pressure near {now:0} mb over {zone.Name}, {trend} through {today.AddDays(2):dddd}.", WeatherList = periods
        });
    }
}
