// Stand-in for CoordinateSharp's Formatters namespace: the double rounding extension the app calls.
namespace CoordinateSharp.Formatters
{
    public static class FormatExtensions
    {
        public static double Round(this double value, int places) => Math.Round(value, places);
    }
}
