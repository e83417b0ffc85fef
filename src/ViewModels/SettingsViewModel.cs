using System;
using System.Collections.Generic;
using System.Linq;
using BrideZa.Models;
using BrideZa.Services;
using Microsoft.Maui.Graphics;

namespace BrideZa.ViewModels
{
    /// <summary>
    /// The settings row edited on the Settings page, with the choices its pickers offer.
    /// </summary>
    public class SettingsViewModel : BaseViewModel
    {
        readonly ISQLiteDatastore _datastore;

        /// <summary>
        /// Grid values as they were when last saved, so a change can be told apart and a bad entry
        /// put back.
        /// </summary>
        string _savedGridEnabled;
        string _savedGridCode;
        double _savedGridWidth;
        double _savedGridZoom;
        bool _savedCodedGrid;

        Settings items;
        public Settings Items
        {
            get { return items; }
            set { SetProperty(ref items, value); }
        }

        public List<string> HeadingLineTypes { get; } = new List<string> { "Time", "Distance" };

        public List<string> ColorNames { get; } = new List<string> { "Black", "White", "Red", "Orange", "Yellow", "Green", "Blue", "Purple", "Magenta", "Gray" };

        public List<string> GridOptions { get; } = new List<string> { "None", "Nushagak", "Egegik", "Naknek/Kvichak", "Ugashik", "Togiak", "Copper River" };

        /// <summary>
        /// Depth sounder offsets in feet, -10 to 10 in half-foot steps.
        /// </summary>
        public List<double> DepthSounderOffsets { get; } = Enumerable.Range(-20, 41).Select(i => i / 2.0).ToList();

        public DateTime UTCTimeNow => DateTime.UtcNow;

        public bool IsNMEAConnected => App.ILocalNetworkServices?.IsNmeaConnected ?? false;

        public Color SelectedColor => Color.FromArgb(Items?.HeadingLineColor ?? "#FF000000");

        /// <summary>
        /// The name of the heading line colour; setting it stores the colour as ARGB hex.
        /// </summary>
        public string HeadingLineSelectedColorName
        {
            get
            {
                return ColorNames.FirstOrDefault(n => NamedColor(n).ToArgbHex(true) == SelectedColor.ToArgbHex(true));
            }
            set
            {
                if (value == null || Items == null)
                    return;
                Items.HeadingLineColor = NamedColor(value).ToArgbHex(true);
                OnPropertyChanged();
                OnPropertyChanged(nameof(SelectedColor));
            }
        }

        public SettingsViewModel(ISQLiteDatastore datastore)
        {
            _datastore = datastore;
            Title = "Settings";
            Items = App.AppSettings;
            RecordGrid();
        }

        static Color NamedColor(string name)
        {
            return typeof(Colors).GetField(name)?.GetValue(null) as Color ?? Colors.Black;
        }

        /// <summary>
        /// The grid code must be six digits, as the grid builder reads them one by one; anything
        /// else puts the last saved code back, with an alert when asked.
        /// </summary>
        public void GridCodeChanged(bool showAlert)
        {
            var code = Items.GridLabelCode;
            if (code == null || code.Length != 6 || !code.All(char.IsDigit))
            {
                Items.GridLabelCode = _savedGridCode;
                OnPropertyChanged(nameof(Items));
                if (showAlert)
                {
                    App.Current.MainPage.DisplayAlert("Grid Code", "The grid code must be six digits.", "Ok");
                }
            }
        }

        /// <summary>
        /// A grid width must be above zero; otherwise the last saved width is put back.
        /// </summary>
        public void GridWithChanged()
        {
            if (!(Items.GridWidthMiles > 0))
            {
                Items.GridWidthMiles = _savedGridWidth;
                OnPropertyChanged(nameof(Items));
            }
        }

        /// <summary>
        /// Records the grid values; when they differ from the last record the map redraws its grid.
        /// </summary>
        public void SaveGridHistory()
        {
            if (Items == null)
                return;
            if (Items.GridEnabled != _savedGridEnabled || Items.GridLabelCode != _savedGridCode || Items.GridWidthMiles != _savedGridWidth
                || Items.GridZoomLevel != _savedGridZoom || Items.CodedGrid != _savedCodedGrid)
            {
                App.RefreshGridLines = true;
            }
            RecordGrid();
        }

        void RecordGrid()
        {
            if (Items == null)
                return;
            _savedGridEnabled = Items.GridEnabled;
            _savedGridCode = Items.GridLabelCode;
            _savedGridWidth = Items.GridWidthMiles;
            _savedGridZoom = Items.GridZoomLevel;
            _savedCodedGrid = Items.CodedGrid;
        }

        public async void WriteSettings()
        {
            await _datastore.UpdateSetting(Items);
        }
    }
}
