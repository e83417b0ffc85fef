using Mapsui.Layers;
using Mapsui.Tiling.Layers;
using Mapsui.UI.Maui;

namespace BrideZa.Views;

/// <summary>
/// The Navigation tab's map control: Mapsui's MapView with the app's own members that MapPage
/// calls on it (chart layer stack, fog opacity, scale event, pin update by identifier).
/// </summary>
public class ChartMapView : MapView
{
    public bool MapLayersLoaded { get; set; }

    public float FogOpacity { get; set; }

    /// <summary>
    /// The chart layers in drawing order; AddLayer places a layer at an index in this stack.
    /// </summary>
    public List<ILayer> Layers { get; } = new List<ILayer>();

    public event EventHandler ScaleChangedEvent;

    public void AddLayer(ILayer layer, int index)
    {
        Layers.Insert(Math.Clamp(index, 0, Layers.Count), layer);
    }

    public void ClearTileLayers()
    {
        Layers.RemoveAll(l => l is TileLayer);
    }

    /// <summary>
    /// Sets the icon given as the "icon" member of values on every pin whose tag holds the
    /// identifier; returns whether any pin matched.
    /// </summary>
    public bool UpdatePin(string uniqueIdentifier, object values)
    {
        var icon = values?.GetType().GetProperty("icon")?.GetValue(values) as byte[];
        var found = false;
        foreach (var pin in Pins.Where(p => p.Tag is string tag && tag.Contains(uniqueIdentifier)).ToList())
        {
            pin.Icon = icon;
            found = true;
        }
        return found;
    }
}
