/*
 * Holds only an empty parameterless constructor, so creating one sets up no state.
 */
using BrideZa.Models;
using Mapsui;
using Mapsui.Rendering;
using Mapsui.Styles;
using Mapsui.UI.Maui;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Union;
using System.Collections.Concurrent;

namespace BrideZa.Services;

public class GridBuilder
{
    public GridBuilder()
    {
    }
}
