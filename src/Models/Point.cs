using System.Text.Json.Serialization;
namespace BrideZa.Models
{
    /// <summary>
    /// Notam data class
    /// </summary>
    public class Point
    {
        //Notam location
        public string Lat { get; set; }
        //Notam location
        public string Lng { get; set; }

        //Short name
        public string Group { get; set; }
        //STimestamp for the Notam
        public string Name { get; set; }
        //Format for displaying the time stamp
        public string Format { get; set; }
    }
}
