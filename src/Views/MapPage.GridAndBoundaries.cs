/*
 * Draws and manages the map's overlays: a labelled fishing-district grid, the boundary lines and
 * circles, live distance to the nearest boundary with its alarm, and custom tile overlays.
 * Drawables are marked with the string tags "GridLine", "GridLabel" and "BoundaryLines", so each
 * routine can find and remove only its own shapes. StartLineMonitor polls the current position in
 * the background; CheckLineDistance posts the results to the UI on the main thread and stores
 * _closestBoundary, which CheckAlarm reads for its message. Grid redraws depend on
 * App.RefreshGridLines being set before DisplayGrid runs. CheckforOverlays verifies the overlay
 * files on disk before it calls LoadMapOverlays.
 */
using BrideZa;
using BruTile;
using BruTile.MbTiles;
using BruTile.Predefined;
using BruTile.Wmsc;
using CoordinateSharp;
using CsvHelper;
using CsvHelper.Configuration;
using Mapsui;
using Mapsui.Layers;
using Mapsui.Nts;
using Mapsui.Projections;
using Mapsui.Rendering.Skia;
using Mapsui.Rendering.Skia.Extensions;
using Mapsui.Styles;
using Mapsui.Tiling.Layers;
using Mapsui.UI.Maui.Extensions;
using Mapsui.UI.Objects;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Text;
using Microsoft.Maui.Storage;
using NetTopologySuite.Features;
using Newtonsoft.Json;
using System.Collections;
using System.Net.WebSockets;

using Location = Microsoft.Maui.Devices.Sensors.Location;
using Timer = System.Timers.Timer;
using Brush = Mapsui.Styles.Brush;
using System.Timers;

namespace BrideZa.Views;
public partial class MapPage : ContentPage
{
    /// <summary>
    /// Builds an HTTP WMS-C tile source whose request address is the base URL in App.ConstantsVar
    /// followed by a fixed path. The same PNG, EPSG:3857 schema is passed to both the request and
    /// the source, so requested tiles and the tile grid agree. It asks for one layer, passes an
    /// empty style list and routes responses through DefaultCache.
    /// </summary>
    public static ITileSource CreateTileSource()
    {
        var tileSource = new TileSource(new BruTile.Web.HttpTileProvider(new WmscRequest(
                new Uri(App.ConstantsVar.MapboxURL + "/styles/v1/mapuser/YOUR_STYLE_ID/wmts?access_token=YOUR_MAPBOX_ACCESS_TOKEN"),
                new WkstNederlandSchema { Format = "image/png", Srs = "EPSG:3857" },
                new[] { "koudegeslotenwkobuurt" }.ToList(),
                new string[] { }.ToList()
                ), DefaultCache), new WkstNederlandSchema { Format = "image/png", Srs = "EPSG:3857" })
        { Name = "Layer" };
        return tileSource;
    }

    /// <summary>
    /// Asks the view model for a grid cell from the current drawables and moves the view to it. A
    /// null result, or any exception (such as a list with fewer than three positions), shows the
    /// warning label and leaves the view where it is.
    /// </summary>
    private void SearchGrid_Clicked(object sender, EventArgs e)
    {
        try
        {
            IList<Mapsui.UI.Maui.Position> grid = _vm.SearchGrid(mapView.Drawables);
            if (grid != null)
            {
                MPoint midPoint = grid[0].ToMapsui();

                MPoint secondPoint = grid[2].ToMapsui();
                // MoveDisplay receives the first and third positions and 30. The menu and the
                // warning are hidden only after this call returns.
                MoveDisplay(midPoint, secondPoint, 30);
                GridCellSearchWarningLabel.IsVisible = false;
                popupMenuView.IsVisible = false;
            }
            else
            {
                GridCellSearchWarningLabel.IsVisible = true;
            }
        }
        catch (Exception ex)
        {
            GridCellSearchWarningLabel.IsVisible = true;
        }



    }

    /// <summary>
    /// Selection changes are ignored until _delayStartFinished is true. Setting
    /// App.RefreshGridLines makes DisplayGrid remove the old grid first; without the flag
    /// CheckforGrid would find the old lines and DisplayGrid would return early, leaving the
    /// previous district drawn.
    /// </summary>
    private void GridPicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (_delayStartFinished)
        {
            Picker picker = (Picker)sender;
            _vm.settings.GridEnabled = (string)picker.SelectedItem;
            App.RefreshGridLines = true;
            DisplayGrid(1.609344);
        }

    }

    /// <summary>
    /// A non-null imageId forces FillStyle.Bitmap unless the style is already Bitmap or
    /// BitmapRotated. For example, (color, Solid, 3) gives a Bitmap brush with BitmapId 3. A null
    /// imageId keeps the given style and stores -1.
    /// </summary>
    private static Brush CreateBrush(Mapsui.Styles.Color color, FillStyle fillStyle,
        int? imageId = null)
    {
        if (imageId != null && fillStyle != FillStyle.Bitmap && fillStyle != FillStyle.BitmapRotated)
        {
            fillStyle = FillStyle.Bitmap;
        }
        return new Brush
        {
            FillStyle = fillStyle,
            BitmapId = imageId ?? -1,
            Color = color
        };
    }

    /// <summary>
    /// Every pen from here has the same fixed dash offset of -10; only colour, width and style
    /// vary.
    /// </summary>
    private static Pen CreatePen(Mapsui.Styles.Color color, int width,
        PenStyle penStyle)
    {
        return new Pen
        {
            PenStyle = penStyle,
            DashOffset = -10f,
            Color = color,
            Width = width,
        };
    }

    /// <summary>
    /// Returns true on the first drawable whose Tag is the string "GridLine". A Tag of any other
    /// type throws on the cast, and the empty catch skips that drawable; a null Tag casts to null
    /// and fails the comparison.
    /// </summary>
    private bool CheckforGrid()
    {
        foreach (var drawable in mapView.Drawables)
        {
            try
            {
                if ((string)drawable.Tag == "GridLine")
                {
                    return true;
                }
            }
            catch
            {

            }

        }
        return false;
    }

    /// <summary>
    /// Lays out a GridWidth by GridHeight lattice of square cells starting from a district corner.
    /// Only cells whose centre lies inside that district's geofence are kept, and each one gets a
    /// label. Any exception stops drawing and shows an alert, and cells added before the failure
    /// stay on the map.
    /// </summary>
    private void DisplayGrid(double gridSize = 1.609344)
    {
        try
        {

            // The refresh flag is used up here, so only the first DisplayGrid call after a picker
            // change clears the existing lines.
            if (App.RefreshGridLines == true)
            {
                RemoveGridLines();
                App.RefreshGridLines = false;
            }
            if (App.AppSettings.GridEnabled != "None")
            {
                // A grid that is already drawn is left as it is, which keeps repeated calls from
                // stacking duplicate cells.
                if (CheckforGrid())
                    return;

                Coordinate startingPoint;
                GeoFence gridGeoFence;
                // "Togiak" and any unrecognised name use the same start point and fence as
                // "Nushagak".
                if (App.AppSettings.GridEnabled == "Nushagak")
                {
                    startingPoint = new Coordinate(58.540874, -158.899945, new EagerLoad(false));
                    gridGeoFence = App.LocationSharing.NushGeoFence;
                }
                else if (App.AppSettings.GridEnabled == "Egegik")//egegik
                {
                    startingPoint = new Coordinate(58.12257781916, -157.7288636428, new EagerLoad(false));
                    gridGeoFence = App.LocationSharing.EgegikGeoFence;

                }
                else if (App.AppSettings.GridEnabled == "Naknek/Kvichak")//naknek
                {
                    startingPoint = new Coordinate(58.569805063264056, -157.7298344132712, new EagerLoad(false));
                    gridGeoFence = App.LocationSharing.NaknekKvichakFence;


                }
                else if (App.AppSettings.GridEnabled == "Ugashik")//Ugashik
                {
                    startingPoint = new Coordinate(57.4579950930121, -157.9722508438, new EagerLoad(false));
                    gridGeoFence = App.LocationSharing.UgashikGeoFence;
                }
                else if (App.AppSettings.GridEnabled == "Togiak")
                {
                    startingPoint = new Coordinate(58.540874, -158.899945, new EagerLoad(false));
                    gridGeoFence = App.LocationSharing.NushGeoFence;
                }
                else if (App.AppSettings.GridEnabled == "Copper River")//Copper River
                {
                    startingPoint = new Coordinate(59.764694, -146.552352, new EagerLoad(false));
                    gridGeoFence = App.LocationSharing.CRFlatsFence;
                }
                else
                {
                    startingPoint = new Coordinate(58.540874, -158.899945, new EagerLoad(false));
                    gridGeoFence = App.LocationSharing.NushGeoFence;
                }

                // CoordinateSharp's Distance(double) takes kilometres, so the default 1.609344
                // times GridWidthMiles gives the cell side in km. For example, GridWidthMiles 2
                // gives 3.218688 km.
                gridSize *= _vm.settings.GridWidthMiles;


                // A default Coordinate sits at latitude 0 and longitude 0, and that pair is used
                // as the "not yet placed" marker here and for endCoord.
                Coordinate coordinate = new Coordinate();
                int startingVal = App.LocationSharing.GetStartingPoint(_vm.settings.GridLabelCode);
                int gridPtCounter = 0;
                // For each colour, colorValues holds the current label number, colorFlips says
                // whether it is counting down, and flipValues holds the peak to resume from.
                // colorLabelChecker stores colour+number strings already used.
                Dictionary<Mapsui.Styles.Color, int> colorValues = new();
                Dictionary<Mapsui.Styles.Color, bool> colorFlips = new();
                Dictionary<Mapsui.Styles.Color, int> flipValues = new();
                List<string> colorLabelChecker = new();

                // Every colour in ColorList is seeded here. A colour returned by GetGridColor that
                // is missing from this list throws on the dictionary lookup and ends in the alert.
                foreach (var color in App.LocationSharing.ColorList)
                {
                    colorValues.Add(color, startingVal);
                    colorFlips.Add(color, false);
                    flipValues.Add(color, 0);
                }
                ;
                // j runs over rows and k over columns, and both also feed the plain labels.
                for (int j = 0; j < _vm.settings.GridHeight; j++)
                {
                    // endCoord is reset for each row so that it captures only the first cell of
                    // the new row.
                    Coordinate endCoord = new Coordinate();
                   
                    for (int k = 0; k < _vm.settings.GridWidth; k++)
                    {

                        // This is true only for the very first cell, which starts at the district
                        // corner.
                        if (coordinate.Latitude.ToDouble() == 0 && coordinate.Longitude.ToDouble() == 0)
                        {
                            coordinate = startingPoint;
                        }

                        // The drawer starts heading 0 (north), and each Draw's second argument
                        // turns the heading. The three legs therefore go north, east and south,
                        // giving Points [0] start, [1] north-west, [2] north-east and [3]
                        // south-east. Last, the south-east corner, becomes the next cell's start,
                        // so cells share edges along the row eastward.
                        GeoFence.Drawer drawer = new(coordinate, CoordinateSharp.Shape.Polygon, 0);
                        drawer.Draw(new Distance(gridSize), 0);
                        drawer.Draw(new Distance(gridSize), 90);
                        drawer.Draw(new Distance(gridSize), 90);
                        coordinate = drawer.Last;
                        drawer.Close();


                        // The first cell's north-west corner is saved so the next row begins one
                        // cell further north, above the row just drawn.
                        if (endCoord.Latitude.ToDouble() == 0 && endCoord.Longitude.ToDouble() == 0)
                        {
                            endCoord = drawer.Points[1];
                        }


                        Mapsui.UI.Maui.Polygon polygon1 = new()
                        {
                            Label = "G1",
                            IsClickable = false,
                            FillColor = Colors.Transparent,

                            StrokeColor = Colors.Black,
                            StrokeWidth = 2,
                            MaxVisible = _vm.settings.GridZoomLevel.ToMapsuiResolution(),
                            Tag = "GridLine"
                        };

                        polygon1.Feature.Styles.Add(new VectorStyle//Do NOT Remove or square will be grey
                        {
                            Enabled = true,

                            Fill = new Brush
                            {
                                FillStyle = FillStyle.Cross,
                                Color = Mapsui.Styles.Color.Transparent,
                                Background = Mapsui.Styles.Color.Transparent,

                            },
                            MaxVisible = _vm.settings.GridZoomLevel.ToMapsuiResolution(),
                            Opacity = 1f
                        });

                        foreach (Coordinate Points in drawer.Points)
                        {
                            polygon1.Positions.Add(new Mapsui.UI.Maui.Position(Points.Latitude.ToDouble(), Points.Longitude.ToDouble()));
                        }

                        // Averages opposite corners [0] and [2] to get the cell centre. For
                        // example, (58.50, -158.90) and (58.53, -158.85) give (58.515, -158.875).
                        Coordinate SumTotal = new Coordinate(((drawer.Points[0].Latitude.ToDouble() + drawer.Points[2].Latitude.ToDouble()) / 2), ((drawer.Points[0].Longitude.ToDouble() + drawer.Points[2].Longitude.ToDouble()) / 2), new EagerLoad(false));

                        // Out-of-fence cells are never added and do not advance gridPtCounter, so
                        // colour assignment follows kept cells only.
                        if (App.LocationSharing.CheckGridInBounds(SumTotal, gridGeoFence))
                        {
                            gridPtCounter++;
                            Mapsui.Styles.Color polyColor;
                            string displayText;
                            if (App.AppSettings.CodedGrid)
                            {

                                // The colour depends on the running count of kept cells and the
                                // label code, and that colour's counter then moves one step in its
                                // current direction.
                                polyColor = App.LocationSharing.GetGridColor(gridPtCounter, _vm.settings.GridLabelCode);
                                if (colorFlips[polyColor] == false)
                                {
                                    colorValues[polyColor]++;
                                }
                                else
                                {
                                    colorValues[polyColor]--;
                                }

                                // Numbers already used with this colour are skipped, still moving
                                // in the current direction, until an unused colour+number string
                                // is found.
                                while (colorLabelChecker.Contains(polyColor.ToSkia().ToString() + colorValues[polyColor]))
                                {//Check for dupes
                                    if (colorFlips[polyColor] == false)
                                    {
                                        colorValues[polyColor]++;

                                    }
                                    else
                                    {
                                        colorValues[polyColor]--;
                                    }

                                };
                                colorLabelChecker.Add(polyColor.ToSkia().ToString() + colorValues[polyColor]); //Add new value into list so future dupes can be avoided.

                                string colorText = "";
                                if (_vm.settings.IncludeColorLabelonGrid)
                                {
                                    // The colour's name is found by matching an "A,B,G,R"
                                    // component string against ColorListCodes values. First throws
                                    // when nothing matches, which ends in the alert.
                                    colorText = App.LocationSharing.ColorListCodes.First(c => c.Value == $"{polyColor.A},{polyColor.B},{polyColor.G},{polyColor.R}").Key;
                                }
                                // The label is the colour name, a space, then the number; with
                                // colour names off it is a leading space and the number.
                                displayText = colorText + " " + colorValues[polyColor].ToString();

                            }
                            else
                            {
                                polyColor = Mapsui.Styles.Color.Gray;

                                // Plain labels are the column character followed by the row
                                // number; for example, k=2 and j=5 give IntToGridChar(2) followed
                                // by "5".
                                string gridCharX = App.LocationSharing.IntToGridChar(k);
                                displayText = gridCharX + j;
                            }
                            // The label uses GridZoomLevel + 1 for its visibility limit while the
                            // cell outline uses GridZoomLevel.
                            polygon1.Feature.Styles.Add(new LabelStyle
                            {
                                Text = displayText,
                                MaxWidth = 4,
                                HorizontalAlignment = LabelStyle.HorizontalAlignmentEnum.Center,
                                BackColor = new Brush(Mapsui.Styles.Color.Transparent),
                                ForeColor = polyColor,
                                MaxVisible = (_vm.settings.GridZoomLevel + 1).ToMapsuiResolution(),
                                CollisionDetection = true,
                                LineHeight = 60, //Keep this an even value. Odd values dont display
                                Halo = new Pen(Mapsui.Styles.Color.Black, 1),
                            });

                            mapView.Drawables.Add(polygon1);

                            // Worked example with startingVal 5: a colour's labels run 6 to 10,
                            // and at 10 it flips. Going down, 9 through 6 are already used and are
                            // skipped, so the labels continue 5, 4 and so on to 0. At 0 the
                            // counter resets to the stored peak of 10, and the next label is 11,
                            // after which the numbers only rise.
                            if (colorValues[polyColor] == startingVal * 2)
                            {
                                colorFlips[polyColor] = true;
                                flipValues[polyColor] = colorValues[polyColor];
                            }
                            else if (colorValues[polyColor] == 0)
                            {
                                colorFlips[polyColor] = false;
                                colorValues[polyColor] = flipValues[polyColor];

                            }

                        }
                    }
                    // After a row, the next row starts from the saved north-west corner of that
                    // row's first cell.
                    coordinate = endCoord;
                    endCoord = new Coordinate();
                }
            }
            else
            {
                // "None" clears any drawn grid instead of drawing.
                RemoveGridLines();
            }
        }
        catch (Exception ex)
        {
            DisplayAlert("Grid Error", "Could not load grid. Please check your grid code and settings.", "Ok");
        }
    }

    /// <summary>
    /// Creates a layer named "Point Layer" over the given provider, with one fixed translucent
    /// symbol style for every feature.
    /// </summary>
    private static ILayer CreateLayer(Mapsui.Providers.IProvider dataSource)
    {
        var layer = new Layer("Point Layer")
        {
            DataSource = dataSource,
            Style = new SymbolStyle
            {
                SymbolScale = 0.85,
                Fill = new Brush(new Mapsui.Styles.Color(190, 100, 130, 210)),
                Outline = new Pen(new Mapsui.Styles.Color(140, 50, 100, 210), 1),
            }
        };
        return layer;
    }


    /// <summary>
    /// Matches are collected first and removed afterwards, because removing inside the foreach
    /// would change the collection being enumerated. Tags that are not strings are skipped by the
    /// empty catch.
    /// </summary>
    private void RemoveGridLines()
    {
        List<Mapsui.UI.Objects.Drawable> toRemove = new();
        foreach (var drawable in mapView.Drawables)
        {
            try
            {
                if ((string)drawable.Tag == "GridLine")
                {
                    toRemove.Add(drawable);
                }
            }
            catch (Exception ex)
            {

            }


        }
        foreach (var drawable in toRemove)
        {
            mapView.Drawables.Remove(drawable);
        }
    }

    /// <summary>
    /// Each colour channel is a random integer 0–255 divided by 256, so it falls between 0 and
    /// about 0.996. The "GridLabel" tag keeps this pin out of RemoveGridLines and CheckforGrid,
    /// which look only for "GridLine".
    /// </summary>
    private void AddGridLabel(Coordinate coordinate)
    {
        Mapsui.UI.Maui.Pin pin = new(mapView);
        pin.Label = "Location";
        pin.Position = new Mapsui.UI.Maui.Position(coordinate.Latitude.ToDouble(), coordinate.Longitude.ToDouble());
        pin.Type = Mapsui.UI.Maui.PinType.Pin;
        pin.Color = new Microsoft.Maui.Graphics.Color((_rnd.Next(0, 256) / 256f), (_rnd.Next(0, 256) / 256f), (_rnd.Next(0, 256) / 256f));

        pin.Transparency = .5F;
        pin.RotateWithMap = true;

        pin.Tag = "GridLabel";
        pin.MaxVisible = 10d.ToMapsuiResolution();
        pin.Callout.TitleFontSize = 13;
        pin.Callout.RotateWithMap = false;
        pin.Callout.IsClosableByClick = false;
        pin.Callout.Type = Mapsui.Styles.CalloutType.Detail;
        pin.Callout.Color = Colors.Transparent;
        pin.Callout.SubtitleFontSize = 12;
        pin.Callout.SubtitleFontColor = Colors.Black;
        pin.Callout.SubtitleTextAlignment = TextAlignment.Center;
        var thing = new Feature();
    }

    /// <summary>
    /// Reloads boundaries on every property change, whatever the property name. The returned task
    /// is not awaited.
    /// </summary>
    private void DisplayBoundaryLines_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        LoadBoundaryLines();
    }

    /// <summary>
    /// Navigates with a relative route to the boundary list page.
    /// </summary>
    private async void DisplayBoundaryLines(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("./BoundaryListPage");
    }

    /// <summary>
    /// Adds a 100 m blue ring at the coordinate, visible up to zoom 10. Its "GridLabel" tag means
    /// grid clearing leaves it in place. Any failure is swallowed and adds nothing.
    /// </summary>
    private void AddCircleFromCoord(Coordinate coord)
    {
        try
        {
            Mapsui.UI.Maui.Circle circle = new()
            {
                Center = new Mapsui.UI.Maui.Position(coord.Latitude.ToDouble(), coord.Longitude.ToDouble()),
                Radius = Mapsui.UI.Maui.Distance.FromMeters(100),
                Quality = 360,
                StrokeColor = Colors.Blue,
                StrokeWidth = 2,
                FillColor = Colors.Transparent,
                MaxVisible = 10d.ToMapsuiResolution(),
                Tag = "GridLabel",
                Label = "CenterHers"
            };
            mapView.Drawables.Add(circle);
        }
        catch (Exception ex)
        {

        }

    }

    /// <summary>
    /// Draws a boundary stored as a circle: it is centred on the first stored point with a fixed 5
    /// km radius, whatever else the boundary holds. The "BoundaryLines" tag lets LoadBoundaryLines
    /// remove it on reload. An empty point list throws and is swallowed, so nothing is drawn.
    /// </summary>
    private void AddCircle(BrideZa.Models.Boundaries bound)
    {
        try
        {
            Coordinate coord = _vm.datastore.ConvertPoints(bound.Points[0]);
            Mapsui.UI.Maui.Circle circle = new()
            {
                Center = new Mapsui.UI.Maui.Position(coord.Latitude.ToDouble(), coord.Longitude.ToDouble()),
                Radius = Mapsui.UI.Maui.Distance.FromMeters(5000),
                Quality = 360,
                StrokeColor = Colors.Blue,
                StrokeWidth = 5,
                FillColor = Colors.Transparent,
                MaxVisible = 7d.ToMapsuiResolution(),
                Tag = "BoundaryLines",
                Label = bound.Name

            };
            mapView.Drawables.Add(circle);
        }
        catch (Exception ex)
        {

        }
    }

    /// <summary>
    /// Reloads boundaries from the datastore, clears every "BoundaryLines" drawable, and redraws
    /// those marked LoadOnMap while DisplayBoundaryLines is on. Circle shapes go through AddCircle,
    /// "line" shapes become clickable polylines, and other shapes are skipped.
    /// </summary>
    private async Task LoadBoundaryLines()
    {
        // Without a view model or settings nothing is loaded or cleared.
        if (_vm?.settings == null) return;
        _bounds = await _vm.datastore.GetBoundaries();
        // ToList takes a snapshot so that removing does not disturb the query being enumerated.
        foreach (var existing in mapView.Drawables.Where(d => d.Tag as string == "BoundaryLines").ToList())
        {
            mapView.Drawables.Remove(existing);
        }
        // Each boundary has its own try, so one bad entry does not stop the rest from drawing.
        foreach (var line in _bounds)
        {
            try
            {


                if (line.LoadOnMap && _vm.settings.DisplayBoundaryLines)
                {
                    // An empty colour is filled in on the loaded object only; it is not saved
                    // here.
                    if (line.HexColor == "")
                    {
                        line.HexColor = _vm.settings.StandardBoundaryColor;

                    }
                    if (line.Shape == "circle")
                    {
                        AddCircle(line);
                        continue;
                    }
                    Mapsui.UI.Objects.Drawable drawable;
                    List<Mapsui.UI.Maui.Position> points;
                    if (line.Shape == "line")
                    {
                        drawable = new Mapsui.UI.Maui.Polyline
                        {
                            StrokeWidth = _vm.settings.BoundaryLineStrokeWidth,
                            StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb(line.HexColor),
                            IsClickable = true,
                            MaxVisible = 7d.ToMapsuiResolution(),
                            Tag = "BoundaryLines"
                        };
                    }
                    else
                    {
                        continue;
                    }

                    points = new List<Mapsui.UI.Maui.Position>();
                    // Each stored point is converted to a Coordinate by the datastore before it
                    // becomes a map position.
                    foreach (var point in line.Points)
                    {
                        Coordinate coordinate = new();
                        coordinate.EagerLoadSettings.Celestial = false;
                        coordinate = _vm.datastore.ConvertPoints(point);
                        points.Add(new Mapsui.UI.Maui.Position(coordinate.Latitude.ToDouble(), coordinate.Longitude.ToDouble()));
                    }
                    if (drawable is Mapsui.UI.Maui.Polyline polyline)
                    {
                        foreach (var point in points)
                        {
                            polyline.Positions.Add(point);
                        }
                        // The boundary name set as Label is what SetColorofClosestBoundary and the
                        // removal branch below match on.
                        polyline.Clicked += MapView_LineClickedMethod;
                        polyline.Label = line.Name;
                        polyline.Tag = "BoundaryLines";
                        mapView.Drawables.Add(polyline);
                    }
                }
                else
                {
                    // Removes any drawable whose Label equals this boundary's name, whatever its
                    // tag.
                    List<Mapsui.UI.Objects.Drawable> toRemove = new();
                    foreach (var drawable in mapView.Drawables)
                    {
                        try
                        {
                            if (drawable.Label == line.Name)
                            {
                                toRemove.Add(drawable);
                            }
                        }
                        catch (Exception ex)
                        {

                        }


                    }
                    foreach (var drawable in toRemove)
                    {
                        mapView.Drawables.Remove(drawable);
                    }
                }
            }
            catch
            {

            }
        }





    }

    /// <summary>
    /// Starts a background loop that waits 900,000 ms per pass while App.AppSettings exists and 10
    /// s while it is null. The task is discarded, so this method returns at once and the loop never
    /// ends.
    /// </summary>
    private async void StartGeoFenceMonitor()
    {
        BrideZa.Models.CustomMapLayers customMapLayer = new();
        int DelayTimeMins = 15;
        int DelayMS = ((DelayTimeMins * 60) * 1000); //15 mins in milliseconds
        _ = Task.Run(async () =>
            {
                while (true)
                {
                    if (App.AppSettings != null)
                    {
                        try
                        {
                            await Task.Delay(DelayMS);

                        }
                        catch (Exception ex)
                        {
                            string exError = ex.Message;
                        }
                    }
                    else
                    {
                        await Task.Delay(10000);
                    }
                };
            });

    }

    /// <summary>
    /// Every 100 ms this checks the nearest boundary for the current position. CheckLineDistance is
    /// async void, so it is not awaited and its work can overlap later passes. An exception in the
    /// awaited call causes a 10 s back-off, and the loop never exits.
    /// </summary>
    private async void StartLineMonitor()
    {
        await Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    await Task.Delay(100);
                    CheckLineDistance(App.CurrentPosition);
                    await ComputeClosestBoundaryDistance(App.CurrentPosition);
                }
                catch (Exception ex)
                {
                    await Task.Delay(10000);
                    string exError = ex.Message;
                }
            }
        });
    }

    /// <summary>
    /// Finds the nearest boundary off the UI thread, then updates the sliders and the highlight on
    /// the main thread. A null position or a null result changes nothing.
    /// </summary>
    private async void CheckLineDistance(Location position)
    {
        if (position == null)
        {
            return;
        }

        try
        {
            var computationResult = await Task.Run(() => ComputeClosestBoundary(position));

            if (computationResult == null)
                return;

            MainThread.BeginInvokeOnMainThread(() =>
            {
                (CoordinateSharp.Distance lineDistance, string info, string infotemp, BrideZa.Models.Boundaries closestline2) = computationResult;

                // A null distance or an exact zero leaves the previous display values untouched.
                if (lineDistance == null || lineDistance.Kilometers == 0)
                {
                    return;
                }
                else if (lineDistance.NauticalMiles < _vm.settings.LineAlarmDistance)
                {
                    // The value is in nautical miles with two decimals. For example, an alarm
                    // distance of 1 and 0.4567 nm shows "0.46", while 2.3 nm shows "--.-".
                    _vm.slider.DistToLines = lineDistance.NauticalMiles.ToString("0.00");
                }
                else
                {
                    _vm.slider.DistToLines = "--.-";
                }
                _vm.slider.ClosestLine = info;
                // The inland slider always shows the distance, with no alarm-distance cutoff.
                _vm.inlandSlider.DistToLines = lineDistance.NauticalMiles.ToString("0.00");
                _vm.inlandSlider.ClosestLine = infotemp;

                if (closestline2 != null)
                {
                    // Kept for CheckAlarm, which names this boundary in its dialog.
                    _closestBoundary = closestline2;
                    SetColorofClosestBoundary(closestline2);
                }
            });
        }
        catch (Exception exe)
        {

        }

    }

    /// <summary>
    /// The boundary whose Label equals the given name gets ClosestBoundaryColor, and every other
    /// "BoundaryLines" drawable is reset to StandardBoundaryColor, including ones drawn with their
    /// own HexColor. Enumerating a snapshot lets stroke colours change during the loop.
    /// </summary>
    private void SetColorofClosestBoundary(BrideZa.Models.Boundaries bound)
    {
        foreach (Mapsui.UI.Objects.Drawable drawable in mapView.Drawables.ToList())
        {
            try
            {
                if (drawable.Tag == "BoundaryLines")
                {
                    if (drawable.Label == bound.Name)
                    {
                        lock (mapView.Drawables)
                        {
                            int index = mapView.Drawables.IndexOf(drawable);
                            mapView.Drawables[index].StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb(_vm.settings.ClosestBoundaryColor);
                        }
                    }
                    else if (drawable.Label != bound.Name)
                    {
                        lock (mapView.Drawables)
                        {
                            int index = mapView.Drawables.IndexOf(drawable);
                            mapView.Drawables[index].StrokeColor = Microsoft.Maui.Graphics.Color.FromArgb(_vm.settings.StandardBoundaryColor);
                        }
                    }
                }
            }
            catch (Exception)
            {

            }

        }
    }

    /// <summary>
    /// The flag blocks re-entry while a dialog is open, so overlapping calls return immediately.
    /// </summary>
    private async void CheckAlarm(double lineDistance)
    {
        if (_boundaryAlarmAlarming)
        {
            return;
        }

        _boundaryAlarmAlarming = true;

        if (_vm.settings.LineAlarm && lineDistance < _vm.settings.LineAlarmDistance)
        {
            // LineAlarm is turned off and saved before the dialog, so the alarm fires once and
            // stays silent until it is turned back on.
            _vm.settings.LineAlarm = false;
            _vm.SaveSettings();
            var player = Plugin.SimpleAudioPlayer.CrossSimpleAudioPlayer.Current;

            if (_vm.settings.AudioAlarm)
            {
                if (_vm.settings != null && _vm.settings.BetaOptions)
                {
                    // BetaOptions chooses a different sound file; either one loops until the
                    // dialog is dismissed.
                    player.Load("I Wanna Rock.mp3");
                }
                else
                {
                    player.Load("alarmSound.wav");
                }
                player.Loop = true;
                player.Play();
            }

            // Awaiting the dialog keeps the sound playing until the user taps the button, and then
            // it stops.
            await DisplayAlert("BOUNDARY ALARM", $"You are within {_vm.settings.LineAlarmDistance}nm of {_closestBoundary.Name}.", "Disable Alarm");
            player.Stop();
        }
        _boundaryAlarmAlarming = false;
    }

    /// <summary>
    /// Despite its name, this matches on the layer's Name and returns true on the first match.
    /// </summary>
    private bool CheckLayerhasTag(string name)
    {
        foreach (var layer in mapView.Map.Layers)
        {
            if (layer.Name != null && layer.Name == name)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the first layer with the given Name, or null when none has it.
    /// </summary>
    private ILayer FindMapLayer(string name)
    {
        foreach (var layer in mapView.Map.Layers)
        {
            if (layer.Name != null && layer.Name == name)
            {
                return layer;
            }
        }
        return null;
    }

    /// <summary>
    /// When an overlay is selected and no download is running, this checks that every local tile
    /// file exists. If one is missing it offers to redownload or to clear the overlays. It always
    /// finishes by calling LoadMapOverlays, unless an exception is logged first.
    /// </summary>
    private async void CheckforOverlays(bool displayOverlaysMissingError = true, bool delayedCheck = false)
    {
        try
        {

            if (delayedCheck)
            {
                // The 2 s wait is used by the recursive call made after a redownload starts.
                await Task.Delay(2000);
            }
            if (_vm.settings.CurrentOverlay != string.Empty && _vm.settings.DownloadingOverlays == false)
            {
                bool overlayPath = true;
                var mbTileMaps = await _vm.datastore.GetLocalMapsAsync(null);
                foreach (var map in mbTileMaps)
                {
                    // The scan stops at the first missing file, so later maps are not checked. The
                    // loading animation is hidden for each file that is found.
                    if (CheckFilePathForTiles(Path.Combine(map.LocalPath, map.FileName)))
                    {
                        ShowHideLoadingAnimation(false);
                    }
                    else
                    {
                        overlayPath = false;
                        break;
                    }
                }

                if (!overlayPath && displayOverlaysMissingError)
                {
                    // Dismissing the sheet returns neither option string, so neither branch runs.
                    string action = await DisplayActionSheet("Overlay Error", "Please choose action:", null, "Clear overlay settings", $"Try redownloading {_vm.settings.CurrentOverlay}");
                    if (action == "Try redownloading " + _vm.settings.CurrentOverlay)
                    {
                        ShowHideLoadingAnimation(true);
                        foreach (var map in mbTileMaps)
                        {
                            // The database record must match the local map's name exactly; maps
                            // without one are skipped.
                            BrideZa.Models.MBTileMaps dbMap = (await _vm.datastore.GetMapsAsync(map.Name)).FirstOrDefault(m => m.Name == map.Name);
                            if (dbMap != null)
                            {
                                Directory.CreateDirectory(dbMap.LocalPath);
                                dbMap.IsDownloading = true;
                                dbMap.DateofDownload = DateTime.UtcNow.AddHours(-8);
                                dbMap.ErrorDownloading = false;
                                await _vm.datastore.UpdateMap(dbMap);
                                _vm.settings.CurrentOverlay = dbMap.Name;

                                // After a successful start, DownloadingOverlays is true, so the
                                // delayed recursive call skips the file check and only reloads
                                // overlays.
                                if (await _vm.DownloadMap(dbMap, false))
                                {
                                    _vm.settings.DownloadingOverlays = true;
                                    DisplayLoadingAlert("Preparing to start custom overlay(s) download...");
                                    CheckforOverlays(true, true);
                                }
                                else
                                {
                                    ShowHideLoadingAnimation(false);
                                }
                            }
                        }
                    }
                    else if (action == "Clear overlay settings")
                    {
                        // Clearing removes each map's loaded layer and its database record, then
                        // clears the current overlay setting.
                        foreach (var map in mbTileMaps)
                        {
                            var dbMap = (await _vm.datastore.GetMapsAsync(map.Name)).FirstOrDefault(m => m.Name == map.Name);
                            if (dbMap != null)
                            {
                                var loadedmap = mapView.Map.Layers.FirstOrDefault(x => x.Name == dbMap.Name);
                                if (loadedmap != null)
                                {
                                    mapView.Map.Layers.Remove(loadedmap);
                                }

                                await _vm.datastore.DeleteMap(dbMap);
                            }
                        }
                        _vm.settings.CurrentOverlay = string.Empty;
                        // Also removes the first layer tagged "CustomMap", which may not be one of
                        // the layers removed above.
                        var mapLoaded = mapView.Map.Layers.FirstOrDefault(x => x.Tag.ToString() == "CustomMap");
                        if (mapLoaded != null)
                        {
                            mapView.Map.Layers.Remove(mapLoaded);
                        }
                    }

                }
            }
            // Overlays are reloaded whether or not the file check ran.
            LoadMapOverlays(false, displayOverlaysMissingError);
        }
        catch (Exception ex)
        {
            // Failures are logged under the current username and are not shown to the user.
            LogEventsCtl.LogError(App.AppSettings.Username, ex.ToString());
        }
    }

    /// <summary>
    /// An overlay's tiles are on disk when its file exists.
    /// </summary>
    private bool CheckFilePathForTiles(string path)
    {
        // A null or empty path returns false without touching the file system.
        return !string.IsNullOrEmpty(path) && File.Exists(path);
    }

    private void ShowHideLoadingAnimation(bool show)
    {
        // The page's IsBusy property stands for the loading animation.
        IsBusy = show;
    }

    private void DisplayLoadingAlert(string message)
    {
        App.ShowToast(message);
    }

    /// <summary>
    /// Marks the map as not to be loaded and passes it to the datastore; the call is not awaited.
    /// </summary>
    private void StopLoadingMap(BrideZa.Models.MBTileMaps map)
    {
        map.LoadOnMap = false;
        _vm.datastore.UpdateMap(map);
    }

    /// <summary>
    /// Opacity is given as a percentage and divided by 100. For example, 50 gives 0.5, and the
    /// default of 100 gives full opacity.
    /// </summary>
    public TileLayer CreateMbTilesLayer1(string path, string name, string tag = "CustomMap", double opacity = 100)
    {
        var mapLayer = new TileLayer(new MbTilesTileSource(new SQLite.SQLiteConnectionString(path, true)))
        {
            Name = name,
            Tag = tag,
            Opacity = opacity / 100
        };
        return mapLayer;
    }
}
