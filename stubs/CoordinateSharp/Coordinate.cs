// Stand-in for CoordinateSharp's Coordinate (package CoordinateSharp), written from the app's calls.
using System.Globalization;
using System.Text.RegularExpressions;

namespace CoordinateSharp;

/// <summary>A latitude/longitude pair in decimal degrees (WGS84, on a sphere for distances).</summary>
public class Coordinate
{
    public Coordinate() : this(0, 0) { }

    public Coordinate(double lat, double longi)
    {
        Latitude = new CoordinatePart(lat, true, this);
        Longitude = new CoordinatePart(longi, false, this);
    }

    public Coordinate(double lat, double longi, EagerLoad eagerLoad) : this(lat, longi)
    {
        EagerLoadSettings = eagerLoad;
    }

    /// <summary>The date is for celestial values, which this stand-in does not compute.</summary>
    public Coordinate(double lat, double longi, DateTime date, EagerLoad eagerLoad) : this(lat, longi, eagerLoad) { }

    public CoordinatePart Latitude { get; }
    public CoordinatePart Longitude { get; }
    public EagerLoad EagerLoadSettings { get; set; } = new EagerLoad(true);
    public CoordinateFormatOptions FormatOptions { get; } = new CoordinateFormatOptions();

    public Distance Get_Distance_From_Coordinate(Coordinate c2) => new Distance(this, c2);

    public static bool TryParse(string value, out Coordinate coordinate) => TryParse(value, new EagerLoad(true), out coordinate);

    static readonly Regex Token = new(@"[NSEW]|[-+]?(?:\d+(?:\.\d*)?|\.\d+)", RegexOptions.IgnoreCase);

    /// <summary>
    /// Reads a latitude then a longitude, each as decimal degrees, degrees and decimal minutes, or
    /// degrees, minutes and seconds, with a sign or a hemisphere letter before or after it
    /// ("58.5, -158.2", "N 58 32.5 W 158 54.3", "58°32'30\"N 158°54'18\"W").
    /// </summary>
    public static bool TryParse(string value, EagerLoad eagerLoad, out Coordinate coordinate)
    {
        coordinate = null;
        if (string.IsNullOrWhiteSpace(value))
            return false;
        var text = Regex.Replace(value, "[,°º'′\"″]", " ");
        var tokens = Token.Matches(text).Select(m => m.Value).ToList();
        if (Token.Replace(text, "").Trim().Length > 0)
            return false;

        bool IsLetter(string t) => char.IsLetter(t[0]);
        List<List<string>> groups;
        var letters = tokens.Where(IsLetter).Select(t => char.ToUpperInvariant(t[0])).ToList();
        if (letters.Count == 0)
        {
            // Without letters both halves have the same number of parts.
            if (tokens.Count is not (2 or 4 or 6))
                return false;
            groups = [tokens.Take(tokens.Count / 2).ToList(), tokens.Skip(tokens.Count / 2).ToList()];
        }
        else
        {
            if (letters.Count != 2 || !"NS".Contains(letters[0]) || !"EW".Contains(letters[1]))
                return false;
            groups = [[], []];
            bool prefix = IsLetter(tokens[0]);
            int g = 0;
            foreach (var t in tokens)
            {
                if (IsLetter(t) && prefix && groups[0].Count > 0)
                    g = 1;
                groups[g].Add(t);
                if (IsLetter(t) && !prefix)
                    g = 1;
            }
        }

        if (!TryReadPart(groups[0], 90, out double lat) || !TryReadPart(groups[1], 180, out double lng))
            return false;
        coordinate = new Coordinate(lat, lng, eagerLoad);
        return true;
    }

    static bool TryReadPart(List<string> tokens, double max, out double degrees)
    {
        degrees = 0;
        var letter = tokens.FirstOrDefault(t => char.IsLetter(t[0]));
        var numbers = tokens.Where(t => !char.IsLetter(t[0]))
            .Select(t => double.Parse(t, NumberStyles.Float, CultureInfo.InvariantCulture)).ToList();
        if (numbers.Count is < 1 or > 3)
            return false;
        if (numbers.Skip(1).Any(n => n < 0 || n >= 60) || (letter != null && numbers[0] < 0))
            return false;
        double[] scale = [1, 60, 3600];
        for (int i = 0; i < numbers.Count; i++)
            degrees += Math.Abs(numbers[i]) / scale[i];
        if (numbers[0] < 0 || (letter != null && "SWsw".Contains(letter[0])))
            degrees = -degrees;
        return Math.Abs(degrees) <= max;
    }
}

/// <summary>One half of a coordinate; its text follows the owner's <see cref="Coordinate.FormatOptions"/>.</summary>
public class CoordinatePart
{
    readonly double value;
    readonly bool isLatitude;
    readonly Coordinate owner;

    internal CoordinatePart(double value, bool isLatitude, Coordinate owner)
    {
        this.value = value;
        this.isLatitude = isLatitude;
        this.owner = owner;
    }

    public double ToDouble() => value;

    /// <summary>"N 58.540874º", or with Degree_Decimal_Minutes "N 58º 32.452'".</summary>
    public override string ToString()
    {
        var hemisphere = isLatitude ? (value < 0 ? "S" : "N") : (value < 0 ? "W" : "E");
        var abs = Math.Abs(value);
        if (owner.FormatOptions.Format == CoordinateFormatType.Degree_Decimal_Minutes)
        {
            var degrees = Math.Floor(abs);
            var minutes = Math.Round((abs - degrees) * 60, 3);
            if (minutes >= 60)
            {
                degrees++;
                minutes = 0;
            }
            return string.Create(CultureInfo.InvariantCulture, $"{hemisphere} {degrees}º {minutes:0.000}'");
        }
        return string.Create(CultureInfo.InvariantCulture, $"{hemisphere} {abs:0.######}º");
    }
}

public class CoordinateFormatOptions
{
    public CoordinateFormatType Format { get; set; }
}

public enum CoordinateFormatType
{
    Decimal_Degree,
    Degree_Decimal_Minutes
}

/// <summary>Which extra values a coordinate computes; this stand-in computes none of them.</summary>
public class EagerLoad
{
    public EagerLoad(bool isOn)
    {
        Celestial = isOn;
    }

    public bool Celestial { get; set; }
}
