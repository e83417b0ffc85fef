using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Web;
using BrideZa.Models;
using Microsoft.Maui.Controls;

namespace BrideZa.ViewModels.ModalViewModels
{
    /// <summary>
    /// What the popup map was opened for: the request ("GetLocation", "TideStations" or
    /// "GetCatchLocation-" plus a catch GUID), an optional starting position, a track line and the
    /// log's catches.
    /// </summary>
    public class PopupMapModalViewModel : BaseViewModel, IQueryAttributable
    {
        public string MessageString { get; set; } = "";

        public Mapsui.UI.Maui.Position? MapsuiPosition { get; set; }

        public string TrackLineGUID { get; set; }

        public List<Catch> Catches { get; set; } = new List<Catch>();

        public PopupMapModalViewModel()
        {
            Title = "Select Location";
        }

        public void ApplyQueryAttributes(IDictionary<string, object> query)
        {
            if (query.TryGetValue("messagesString", out var message))
                MessageString = HttpUtility.UrlDecode(message as string);

            // LogEntryPage writes the coordinates with the current culture, and only with
            // position=True.
            if (query.TryGetValue("position", out var position) && HttpUtility.UrlDecode(position as string) == "True"
                && query.TryGetValue("lat", out var lat) && query.TryGetValue("lng", out var lng)
                && double.TryParse(HttpUtility.UrlDecode(lat as string), NumberStyles.Float, CultureInfo.CurrentCulture, out var latitude)
                && double.TryParse(HttpUtility.UrlDecode(lng as string), NumberStyles.Float, CultureInfo.CurrentCulture, out var longitude))
            {
                MapsuiPosition = new Mapsui.UI.Maui.Position(latitude, longitude);
            }

            if (query.TryGetValue("tracklinesGUID", out var trackLine))
                TrackLineGUID = HttpUtility.UrlDecode(trackLine as string);

            // The log's catches as JSON, written by System.Text.Json; unescaped without turning the
            // '+' of their dates' offsets into spaces.
            if (query.TryGetValue("catches", out var catches))
                Catches = JsonSerializer.Deserialize<List<Catch>>(Uri.UnescapeDataString(catches as string)) ?? new List<Catch>();
        }
    }
}
