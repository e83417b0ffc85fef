// Stand-in for the Mapsui package (namespace Mapsui): the map, its points, features and
// navigator as the app uses them. Nothing is drawn; what is set is kept.
using Mapsui.Layers;
using Mapsui.Styles;
using Mapsui.Widgets;

namespace Mapsui;

public class MPoint
{
    public MPoint()
    {
    }

    public MPoint(double x, double y)
    {
        X = x;
        Y = y;
    }

    public MPoint(MPoint point) : this(point.X, point.Y)
    {
    }

    public double X { get; set; }
    public double Y { get; set; }
}

public interface IFeature
{
    ICollection<IStyle> Styles { get; }
}

public class MapInfo
{
    public IFeature Feature { get; set; }
}

public class Map
{
    public string CRS { get; set; }
    public Navigator Navigator { get; } = new Navigator();
    public LayerCollection Layers { get; } = new LayerCollection();
    public ICollection<IWidget> Widgets { get; } = new List<IWidget>();
}

/// <summary>
/// Keeps the centre (spherical mercator) and resolution the map was last moved to.
/// </summary>
public class Navigator
{
    public MPoint Center { get; private set; }
    public double Resolution { get; private set; }

    public void CenterOnAndZoomTo(MPoint center, double resolution)
    {
        Center = center;
        Resolution = resolution;
    }
}

/// <summary>
/// Render timing for the performance widget; with nothing drawn there are no samples to keep.
/// </summary>
public class Performance
{
    public Performance(int maxSamples = 20)
    {
        MaxSamples = maxSamples;
    }

    public int MaxSamples { get; }

    public void Clear()
    {
    }
}
