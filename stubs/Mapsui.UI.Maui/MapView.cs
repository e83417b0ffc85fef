// Stand-in for Mapsui.UI.Maui's MapView: a MAUI view that keeps the map, pins, drawables and
// location layer the app sets, and raises the map's events. Nothing is drawn. Where the control
// would raise an event on a tap, a Raise… method lets a host or test do that tap.
using System.Collections.ObjectModel;
using Mapsui.Rendering.Skia;
using Mapsui.UI.Objects;

namespace Mapsui.UI.Maui;

public class MapView : View
{
    public MapView()
    {
        MyLocationLayer = new MyLocationLayer(this);
    }

    public Mapsui.Map Map { get; } = new Mapsui.Map();
    public IList<Pin> Pins { get; } = new ObservableCollection<Pin>();
    public IList<Drawable> Drawables { get; } = new ObservableCollection<Drawable>();
    public MyLocationLayer MyLocationLayer { get; }
    public MapRenderer Renderer { get; } = new MapRenderer();
    public Performance Performance { get; set; }

    public bool MyLocationEnabled { get; set; }
    public bool MyLocationFollow { get; set; }
    public bool RotationLock { get; set; }
    public bool UseDoubleTap { get; set; }
    public bool IsNorthingButtonVisible { get; set; }
    public bool IsMyLocationButtonVisible { get; set; }

    public event EventHandler<MapInfoEventArgs> Info;
    public event EventHandler<TouchedEventArgs> TouchMove;
    public event EventHandler<PinClickedEventArgs> PinClicked;
    public event EventHandler<MapClickedEventArgs> MapClicked;
    public event EventHandler<MapLongClickedEventArgs> MapLongClicked;

    /// <summary>
    /// Redraws the map: nothing to do without drawing.
    /// </summary>
    public void Refresh()
    {
    }

    public void RefreshGraphics()
    {
    }

    /// <summary>
    /// A tap (or double tap) on the map at the given place; returns whether a handler took it.
    /// </summary>
    public bool RaiseMapClicked(Position point, int numOfTaps = 1)
    {
        var args = new MapClickedEventArgs(point, numOfTaps);
        MapClicked?.Invoke(this, args);
        return args.Handled;
    }

    public void RaiseMapLongClicked(Position point)
    {
        MapLongClicked?.Invoke(this, new MapLongClickedEventArgs(point));
    }

    public bool RaisePinClicked(Pin pin)
    {
        var args = new PinClickedEventArgs(pin);
        PinClicked?.Invoke(this, args);
        return args.Handled;
    }
}

public class MyLocationLayer
{
    public MyLocationLayer(MapView mapView)
    {
    }

    public Position MyLocation { get; private set; }
    public double Direction { get; private set; }
    public double ViewportRotation { get; private set; }
    public double Speed { get; private set; }
    public bool IsMoving { get; set; }

    public void UpdateMyLocation(Position newLocation, bool animated = true)
    {
        MyLocation = newLocation;
    }

    public void UpdateMyDirection(double newDirection, double newViewportRotation, bool animated = false)
    {
        Direction = newDirection;
        ViewportRotation = newViewportRotation;
    }

    public void UpdateMySpeed(double newSpeed)
    {
        Speed = newSpeed;
    }
}

public class MapClickedEventArgs : EventArgs
{
    public MapClickedEventArgs(Position point, int numOfTaps)
    {
        Point = point;
        NumOfTaps = numOfTaps;
    }

    public Position Point { get; }
    public int NumOfTaps { get; }
    public bool Handled { get; set; }
}

public class MapLongClickedEventArgs : EventArgs
{
    public MapLongClickedEventArgs(Position point)
    {
        Point = point;
    }

    public Position Point { get; }
}

public class PinClickedEventArgs : EventArgs
{
    public PinClickedEventArgs(Pin pin)
    {
        Pin = pin;
    }

    public Pin Pin { get; }
    public bool Handled { get; set; }
}
