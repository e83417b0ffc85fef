/*
 * Holds fixed coordinate rings and builds map objects from them: a Mapsui polygon layer drawn from
 * one ring, a point-in-fence test built from another, and an empty highlight layer that carries
 * two callbacks. The polygon rings are projected from longitude/latitude into spherical mercator
 * before becoming NetTopologySuite geometries, while the fence stays in plain degrees for
 * CoordinateSharp. The fence is built on the first CheckIfInFence call and kept in an instance
 * field, so each CustomMapLayers instance builds its own once. The static layer factories share no
 * state.
 */
using NetTopologySuite.Geometries;
using Mapsui;
using Mapsui.Layers;
using Mapsui.Nts;
using Mapsui.Nts.Extensions;
using Mapsui.Projections;
using Mapsui.Providers;
using Mapsui.Styles;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Brush = Mapsui.Styles.Brush;
using Color = Mapsui.Styles.Color;
using CoordinateSharp;

namespace BrideZa.Models;

public class CustomMapLayers
{
    /// <summary>
    /// Each row is longitude then latitude, the order in which CreatePolygon reads it. The last row
    /// repeats the first, which closes the ring the polygon needs.
    /// </summary>
    private static readonly double[,] GeoJsonCoordinates = new double[,]
    {
            {-157.0697553826978, 58.72108760825691},
            {-157.07182715761795, 58.7173504308258},
            {-157.05475227168094, 58.71607326563955},
            {-157.0342965595139, 58.71489012829667},
            {-157.0263087659184, 58.71422334437054},
            {-157.02218805314317, 58.71479187954145},
            {-157.01102552383253, 58.71687960594062},
            {-156.99691360048638, 58.71999656192878},
            {-156.9901327672301, 58.72187675451082},
            {-156.98548017701825, 58.723513084445756},
            {-156.98221585969216, 58.7254025602096},
            {-156.98113679313002, 58.72821612427148},
            {-156.9807615842419, 58.730825948154035},
            {-156.98042389624263, 58.732091836996034},
            {-156.97903562335685, 58.73324083468489},
            {-156.9762215566965, 58.73411716334641},
            {-156.96789191938177, 58.736161844382536},
            {-156.9589190491576, 58.73719990014695},
            {-156.95215013543393, 58.738414628892485},
            {-156.9407410732397, 58.73992381170777},
            {-156.94309720365317, 58.74339120446882},
            {-156.95370566867265, 58.74246698836811},
            {-156.95888020107233, 58.740074284885964},
            {-156.96970490809184, 58.73814834415907},
            {-156.97657086511572, 58.735901278526995},
            {-156.98072013247028, 58.73394687590894},
            {-156.982513941062, 58.73221322870586},
            {-156.98909677083236, 58.72557650266128},
            {-157.0010655842884, 58.72253774412039},
            {-157.01586401720238, 58.71807417763776},
            {-157.0230892946529, 58.71596507398445},
            {-157.0264510363316, 58.71538806383751},
            {-157.05068613029178, 58.71862768445155},
            {-157.0697553826978, 58.72108760825691}
    };

    /// <summary>
    /// Same column order as GeoJsonCoordinates and closed the same way, by repeating its first row
    /// at the end; only CreateGeoFencePoints reads it.
    /// </summary>
    private static readonly double[,] SBDockFence =
    {
            {-156.95226990824838, 58.742410191786405},
            {-156.9554527682118, 58.74150232134701},
            {-156.9565092297448, 58.73768873107406},
            {-156.94256854382127, 58.73981979286259},
            {-156.94510812614078, 58.742960067095},
            {-156.95154856853037, 58.74243889837341},
            {-156.95226990824838, 58.742410191786405}
    };

    /// <summary>
    /// The same closed ring as GeoJsonCoordinates, held as named tuples and read by
    /// CreatePolygonFromList.
    /// </summary>
    private static readonly List<(double Lng, double Lat)> GeoJsonCoordinatesList = new List<(double Lng, double Lat)>
    {
        (-157.0697553826978, 58.72108760825691),
        (-157.07182715761795, 58.7173504308258),
        (-157.05475227168094, 58.71607326563955),
        (-157.0342965595139, 58.71489012829667),
        (-157.0263087659184, 58.71422334437054),
        (-157.02218805314317, 58.71479187954145),
        (-157.01102552383253, 58.71687960594062),
        (-156.99691360048638, 58.71999656192878),
        (-156.9901327672301, 58.72187675451082),
        (-156.98548017701825, 58.723513084445756),
        (-156.98221585969216, 58.7254025602096),
        (-156.98113679313002, 58.72821612427148),
        (-156.9807615842419, 58.730825948154035),
        (-156.98042389624263, 58.732091836996034),
        (-156.97903562335685, 58.73324083468489),
        (-156.9762215566965, 58.73411716334641),
        (-156.96789191938177, 58.736161844382536),
        (-156.9589190491576, 58.73719990014695),
        (-156.95215013543393, 58.738414628892485),
        (-156.9407410732397, 58.73992381170777),
        (-156.94309720365317, 58.74339120446882),
        (-156.95370566867265, 58.74246698836811),
        (-156.95888020107233, 58.740074284885964),
        (-156.96970490809184, 58.73814834415907),
        (-156.97657086511572, 58.735901278526995),
        (-156.98072013247028, 58.73394687590894),
        (-156.982513941062, 58.73221322870586),
        (-156.98909677083236, 58.72557650266128),
        (-157.0010655842884, 58.72253774412039),
        (-157.01586401720238, 58.71807417763776),
        (-157.0230892946529, 58.71596507398445),
        (-157.0264510363316, 58.71538806383751),
        (-157.05068613029178, 58.71862768445155),
        (-157.0697553826978, 58.72108760825691)
    };

    /// <summary>
    /// Null until CreateGeoFencePoints runs; CheckIfInFence relies on that null to build it on
    /// demand.
    /// </summary>
    private CoordinateSharp.GeoFence NaknekRiverFence;
    private void CreateGeoFencePoints()
    {
        // Convert the array of coordinates into a list of GeoFence.Point objects.
        var points = new List<CoordinateSharp.GeoFence.Point>();
        for (int i = 0; i < SBDockFence.GetLength(0); i++)
        {
            // lat receives column 0, which holds the longitude in this array's order, and lng
            // receives column 1; Point is then built from (lng, lat), so column 1 is passed first.
            double lat = SBDockFence[i, 0];
            double lng = SBDockFence[i, 1];
            points.Add(new CoordinateSharp.GeoFence.Point(lng, lat));
        }
        // Initialize the GeoFence with the points.
        NaknekRiverFence = new CoordinateSharp.GeoFence(points);

    }

    /// <summary>
    /// Lat and Lng are degrees, in the order CoordinateSharp's Coordinate constructor takes them.
    /// The first call builds the fence and later calls reuse it.
    /// </summary>
    public bool CheckIfInFence(double Lat, double Lng)
    {
        if(NaknekRiverFence == null)
            CreateGeoFencePoints();

        CoordinateSharp.Coordinate testCoordinate = new CoordinateSharp.Coordinate(Lat, Lng);
        return NaknekRiverFence.IsPointInPolygon(testCoordinate);
    }

    /// <summary>
    /// The highlight over an inspected chart; its tag keeps the two actions it forwards to: keep
    /// the chart as downloaded, and clear its designation.
    /// </summary>
    public static ILayer CreateHighlightLayerFowarding(Action keep, Action clear)
    {
        // Tag is typed as object, so readers must cast it back to an (Action, Action) tuple in the
        // order keep, clear. No features are added to the layer here.
        return new MemoryLayer { Name = "Highlight", Tag = (keep, clear) };
    }

    public static ILayer CreatePolygonLayer()
    {
        // The fill colour carries alpha 128 and the style adds Opacity 0.3, so the zone is drawn
        // see-through over the map. The string Tag lets other code pick this layer out among the
        // map's layers.
        return new Layer("Polygons")
        {
            DataSource = new MemoryProvider(CreatePolygon().ToFeatures()),
            Style = new VectorStyle
            {
                Fill = new Brush(new Color(150, 150, 30, 128)),
                Outline = new Pen
                {
                    Color = Color.Yellow, Width = 2, PenStyle = PenStyle.DashDotDot, PenStrokeCap = PenStrokeCap.Round,
                },
                Opacity = 0.3f,
            },
            Tag = "TenderTransitZone"
        };
    }

    /// <summary>
    /// Projects each longitude/latitude row into spherical mercator and joins the results into one
    /// LinearRing. NetTopologySuite rejects a ring whose first and last coordinates differ, which
    /// the repeated last row avoids. The method returns a one-element list because ToFeatures works
    /// on a collection of geometries.
    /// </summary>
    private static List<Polygon> CreatePolygon()
    {
        var polygonList = new List<Polygon>();
        var coordinates = new List<NetTopologySuite.Geometries.Coordinate>();

        for (int i = 0; i < GeoJsonCoordinates.GetLength(0); i++)
        {
            var lng = GeoJsonCoordinates[i, 0];
            var lat = GeoJsonCoordinates[i, 1];
            // FromLonLat takes longitude first; for example, row 0 passes -157.0697553826978 as
            // lon and 58.72108760825691 as lat.
            var sphericalMercatorCoordinate = SphericalMercator.FromLonLat(lng, lat);
            coordinates.Add(sphericalMercatorCoordinate.ToCoordinate());
        }
        var polygon = new Polygon(new LinearRing(coordinates.ToArray()));
        polygonList.Add(polygon);
        return polygonList;
    }

    /// <summary>
    /// Builds the same one-polygon list as CreatePolygon, but projects the tuple list with LINQ
    /// instead of looping over the 2-D array.
    /// </summary>
    private static List<Polygon> CreatePolygonFromList()
    {
        var polygonList = new List<Polygon>();
        var polygon = new Polygon(
            new LinearRing(
                GeoJsonCoordinatesList.Select(coord =>
                        SphericalMercator.FromLonLat(coord.Lng, coord.Lat).ToCoordinate()) // Convert to spherical mercator projection
                    .ToArray()));

        polygonList.Add(polygon);
        return polygonList;
    }
}
