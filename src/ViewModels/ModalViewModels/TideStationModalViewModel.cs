using System;
using System.Collections.ObjectModel;
using BrideZa.Models;

namespace BrideZa.ViewModels.ModalViewModels
{
    /// <summary>
    /// Stored NOAA tide stations whose name or state matches the search text.
    /// </summary>
    public class TideStationModalViewModel : BaseViewModel
    {
        /// <summary>
        /// Empty, so the first load lists every stored station.
        /// </summary>
        public string DefaultSearch { get; set; } = "";

        ObservableCollection<NoaaTideStations> tideStationList = new ObservableCollection<NoaaTideStations>();
        public ObservableCollection<NoaaTideStations> TideStationList
        {
            get { return tideStationList; }
            set { SetProperty(ref tideStationList, value); }
        }

        public TideStationModalViewModel()
        {
            Title = "Tide Stations";
        }

        public async void LoadStations(string search)
        {
            try
            {
                var stations = await SqlDataStore.GetTideStations(search, "");
                TideStationList = new ObservableCollection<NoaaTideStations>(stations ?? Array.Empty<NoaaTideStations>());
            }
            catch (Exception)
            {
            }
        }
    }
}
