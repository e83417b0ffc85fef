using Mapsui.Layers;
using Mapsui.Tiling.Layers;

namespace BrideZa.Views;

/// <summary>
/// How a chart file stands in the settings' FileDesignations.
/// </summary>
public enum FileDesignation
{
    Downloaded,
    Inspected
}

/// <summary>
/// A layer drawn over a chart's own tiles, such as the highlight of an inspected chart.
/// </summary>
public class CustomTileLayer : BaseLayer
{
    public CustomTileLayer(ILayer sourceLayer)
    {
        SourceLayer = sourceLayer;
        Name = sourceLayer?.Name;
    }

    public ILayer SourceLayer { get; }
}

/// <summary>
/// Fog in foggy-weather mode: over one chart's layer, or over the whole map.
/// </summary>
public static class FoggyWaterLayers
{
    public static ILayer CreateTileLayer(bool overChart, TileLayer chartLayer, Color fogColor)
    {
        return new MemoryLayer
        {
            Name = overChart ? "Fog-" + chartLayer?.Name : "Fog",
            Tag = "Fog",
            Opacity = fogColor.Alpha
        };
    }
}

/// <summary>
/// The app's embedded media (icons and sounds) are resources of this assembly.
/// </summary>
public static class MediaFileManager
{
}
