// Stand-in for Mapsui.UI.Maui's Pin and Callout: a marker and its callout, keeping what the app
// sets and whether the callout is shown. Nothing is drawn. RaiseCalloutClicked does the tap on a
// callout that the control would report.
using Mapsui.Styles;

namespace Mapsui.UI.Maui;

public enum PinType
{
    Pin,
    Icon
}

public class Pin
{
    public Pin()
    {
        Callout = new Callout(this);
    }

    public Pin(MapView mapView) : this()
    {
    }

    public string Label { get; set; }
    public string Address { get; set; }
    public Position Position { get; set; }
    public PinType Type { get; set; }
    public Microsoft.Maui.Graphics.Color Color { get; set; }
    public byte[] Icon { get; set; }
    public float Scale { get; set; } = 1;
    public float Transparency { get; set; }
    public float Rotation { get; set; }
    public Point Anchor { get; set; }
    public bool RotateWithMap { get; set; }
    public double MaxVisible { get; set; } = double.MaxValue;
    public object Tag { get; set; }
    public Callout Callout { get; }
    public bool IsCalloutVisible { get; private set; }

    public void ShowCallout()
    {
        IsCalloutVisible = true;
    }

    public void HideCallout()
    {
        IsCalloutVisible = false;
    }
}

public class Callout
{
    public Callout(Pin pin)
    {
        Pin = pin;
    }

    public Pin Pin { get; }
    public CalloutType Type { get; set; }
    public double TitleFontSize { get; set; }
    public double SubtitleFontSize { get; set; }
    public Microsoft.Maui.Graphics.Color Color { get; set; }
    public Microsoft.Maui.Graphics.Color SubtitleFontColor { get; set; }
    public TextAlignment SubtitleTextAlignment { get; set; }
    public bool RotateWithMap { get; set; }
    public bool IsClosableByClick { get; set; }
    public double ShadowWidth { get; set; }
    public double StrokeWidth { get; set; }

    public event EventHandler<CalloutClickedEventArgs> CalloutClicked;

    /// <summary>
    /// A tap (or double tap) on this callout; returns whether a handler took it.
    /// </summary>
    public bool RaiseCalloutClicked(int numOfTaps = 1)
    {
        var args = new CalloutClickedEventArgs(numOfTaps);
        CalloutClicked?.Invoke(this, args);
        return args.Handled;
    }
}

public class CalloutClickedEventArgs : EventArgs
{
    public CalloutClickedEventArgs(int numOfTaps)
    {
        NumOfTaps = numOfTaps;
    }

    public int NumOfTaps { get; }
    public bool Handled { get; set; }
}
