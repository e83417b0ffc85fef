// Stands in for NOAA CO-OPS tides (TideAPI): /mdapi/prod/webapi/stations.json lists data/stations.json, and
// /api/prod/datagetter predicts from each station's harmonic constituents (amplitude, phase_GMT, speed) with
// equilibrium arguments and nodal factors, for the dates, datum, units, time zone and interval asked.
using System.Globalization;
using System.Text.Json;

namespace BrideZaServer;

/// <summary>
/// Serves tide predictions for the stations in stations.json by summing each station's harmonic
/// constituents with yearly nodal corrections. A request is validated, then sampled in UTC at its
/// interval, or every minute for hilo. Heights are then shifted to the asked datum, units and time
/// zone, and for hilo reduced to local highs and lows. The station list and the per-station,
/// per-year arguments are shared by all requests, and the arguments are cached under a lock.
/// </summary>
public class Constituent
{
    public string Name { get; set; }
    public double Amplitude { get; set; }
    public double Phase { get; set; }
    public double Speed { get; set; }
}

public class Station
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string State { get; set; }
    public double Lat { get; set; }
    public double Lng { get; set; }
    public string Timezone { get; set; }
    public int Timezonecorr { get; set; }
    /// <summary>Mean sea level above MLLW, feet.</summary>
    public double Msl { get; set; }
    public List<Constituent> Constituents { get; set; }
}

public static class Tides
{
    public static void Map(WebApplication app, string dataDir)
    {
        var stations = JsonSerializer.Deserialize<List<Station>>(JsonDocument.Parse(File.ReadAllText(Path.Combine(dataDir, "stations.json"))).RootElement.GetProperty("stations"), ServerApp.Read);
        app.MapGet("/mdapi/prod/webapi/stations.json", (string type = null) =>
        {
            // Any type other than tidepredictions gives an empty list here, whereas the real
            // metadata API also lists water level and other station types.
            var list = type is null or "tidepredictions" ? stations : new List<Station>();
            return Results.Json(new
            {
                count = list.Count, units = (string)null,
                stations = list.Select(s => new { state = s.State, type = "R", reference_id = s.Id, timezonecorr = s.Timezonecorr, id = s.Id, name = s.Name, lat = s.Lat, lng = s.Lng })
            });
        });
        app.MapGet("/api/prod/datagetter", (HttpRequest r) => Predict(r, stations));
    }

    static IResult Error(string message) => Results.Json(new { error = new { message } });

    static IResult Predict(HttpRequest r, List<Station> stations)
    {
        string Q(string k, string d = "") => r.Query.ContainsKey(k) ? r.Query[k].ToString() : d;
        // Only predictions in JSON are served; the real datagetter also answers other products
        // such as water_level and other formats such as xml and csv.
        if (Q("product") != "predictions")
            return Error("This stand-in serves product=predictions only.");
        if (Q("format", "json") != "json")
            return Error("This stand-in answers format=json only.");
        var s = stations.Find(x => x.Id == Q("station"));
        if (s == null)
            return Error("No Predictions data was found. Please make sure the Datum input is valid.");
        // Only MLLW and MSL are accepted, while the real service also offers datums such as MHHW,
        // MHW, MTL, MLW and STND.
        double? datum = Q("datum").ToUpperInvariant() switch { "MLLW" => s.Msl, "MSL" => 0, _ => null };
        if (datum == null)
            return Error("Datum must be MLLW or MSL.");
        var scale = Q("units", "english") == "metric" ? 0.3048 : 1;
        var zone = Q("time_zone", "gmt").ToLowerInvariant();
        Func<DateTime, DateTime> toLocal = zone switch
        {
            "lst_ldt" => t => TimeZoneInfo.ConvertTimeFromUtc(t, TimeZoneInfo.FindSystemTimeZoneById(s.Timezone)),
            "lst" => t => t.AddHours(s.Timezonecorr),
            _ => t => t
        };
        Func<DateTime, DateTime> toUtc = zone switch
        {
            "lst_ldt" => t => TimeZoneInfo.ConvertTimeToUtc(t, TimeZoneInfo.FindSystemTimeZoneById(s.Timezone)),
            "lst" => t => t.AddHours(-s.Timezonecorr),
            _ => t => t
        };
        string[] formats = { "yyyyMMdd", "yyyyMMdd HH:mm", "MM/dd/yyyy", "MM/dd/yyyy HH:mm" };
        if (!DateTime.TryParseExact(Q("begin_date"), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var begin)
            || !DateTime.TryParseExact(Q("end_date"), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var end))
            return Error("begin_date and end_date must be yyyyMMdd.");
        if (end.TimeOfDay == TimeSpan.Zero)
            end = end.AddDays(1).AddMinutes(-1);
        if (end < begin || end - begin > TimeSpan.FromDays(731))
            return Error("The date range must run forward and span at most two years.");
        var interval = Q("interval", "6");
        var step = interval switch { "hilo" => 1, "h" => 60, _ => int.TryParse(interval, out var n) && n is 1 or 5 or 6 or 10 or 15 or 30 or 60 ? n : 0 };
        if (step == 0)
            return Error("interval must be hilo, h, 1, 5, 6, 10, 15, 30 or 60.");

        DateTime from = DateTime.SpecifyKind(toUtc(begin), DateTimeKind.Utc), to = DateTime.SpecifyKind(toUtc(end), DateTimeKind.Utc);
        var times = new List<DateTime>();
        for (var t = from; t <= to; t = t.AddMinutes(step))
            times.Add(t);
        var heights = times.Select(t => (datum.Value + Height(s, t)) * scale).ToArray();
        string V(double h) => h.ToString("0.000", CultureInfo.InvariantCulture);
        string T(DateTime t) => toLocal(t).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        if (interval != "hilo")
            return Results.Json(new { predictions = times.Select((t, i) => new { t = T(t), v = V(heights[i]) }) });
        var extremes = new List<object>();
        for (var i = 1; i < heights.Length - 1; i++)
            if ((heights[i] > heights[i - 1] && heights[i] >= heights[i + 1]) || (heights[i] < heights[i - 1] && heights[i] <= heights[i + 1]))
                extremes.Add(new { t = T(times[i]), v = V(heights[i]), type = heights[i] > heights[i - 1] ? "H" : "L" });
        return Results.Json(new { predictions = extremes });
    }

    // Doodson numbers (tau, s, h, p), Schureman phase offset and nodal family of each constituent the data uses.
    static readonly Dictionary<string, (int, int, int, int, double, string)> table = new()
    {
        ["M2"] = (2, 0, 0, 0, 0, "M2"), ["S2"] = (2, 2, -2, 0, 0, ""), ["N2"] = (2, -1, 0, 1, 0, "M2"), ["K2"] = (2, 2, 0, 0, 0, "K2"),
        ["K1"] = (1, 1, 0, 0, -90, "K1"), ["O1"] = (1, -1, 0, 0, 90, "O1"), ["P1"] = (1, 1, -2, 0, 90, ""), ["Q1"] = (1, -2, 0, 1, 90, "O1"),
        ["M4"] = (4, 0, 0, 0, 0, "M4")
    };

    /// <summary>Height above MSL in feet at t (UTC): sum of f·A·cos(speed·t + V0 + u − κ), t in hours from the year's start.</summary>
    static double Height(Station s, DateTime t)
    {
        var hours = (t - new DateTime(t.Year, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalHours;
        var args = Arguments(s, t.Year);
        double h = 0;
        for (var i = 0; i < args.Length; i++)
            h += args[i].Item1 * s.Constituents[i].Amplitude * Math.Cos((s.Constituents[i].Speed * hours + args[i].Item2 - s.Constituents[i].Phase) * Math.PI / 180);
        return h;
    }

    static readonly Dictionary<(Station, int), (double, double)[]> cache = new();

    static (double, double)[] Arguments(Station s, int year)
    {
        lock (cache)
            return cache.TryGetValue((s, year), out var hit) ? hit : cache[(s, year)] = s.Constituents.Select(c => Arguments(c.Name, year)).ToArray();
    }

    /// <summary>Nodal factor f and V0 + u (degrees) of a constituent for a year: V0 at 1 January 00:00 UT, f and u at mid-year.</summary>
    static (double, double) Arguments(string name, int year)
    {
        if (!table.TryGetValue(name, out var d))
            return (1, 0);
        double Centuries(DateTime t) => (t - new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc)).TotalDays / 36525;
        var T = Centuries(new DateTime(year, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        double s = 218.3164 + 481267.8812 * T, h = 280.4665 + 36000.7698 * T, p = 83.3532 + 4069.0137 * T;
        var tau = 180 + h - s;
        var v0 = d.Item1 * tau + d.Item2 * s + d.Item3 * h + d.Item4 * p + d.Item5;
        var N = (125.0445 - 1934.1363 * Centuries(new DateTime(year, 7, 2, 0, 0, 0, DateTimeKind.Utc))) * Math.PI / 180;
        var (f, u) = d.Item6 switch
        {
            "M2" => (1 - 0.037 * Math.Cos(N), -2.1 * Math.Sin(N)),
            "K1" => (1.006 + 0.115 * Math.Cos(N), -8.9 * Math.Sin(N)),
            "O1" => (1.009 + 0.187 * Math.Cos(N), 10.8 * Math.Sin(N)),
            "K2" => (1.024 + 0.286 * Math.Cos(N), -17.7 * Math.Sin(N)),
            "M4" => (Math.Pow(1 - 0.037 * Math.Cos(N), 2), -4.2 * Math.Sin(N)),
            _ => (1.0, 0.0)
        };
        return (f, ((v0 + u) % 360 + 360) % 360);
    }
}
