// Stand-in for Mapsui.UI.Objects.Drawable and Mapsui.UI.Maui's Polyline, Polygon and Circle: shapes
// that keep their points, colours and feature styles. Nothing is drawn. RaiseClicked does the tap
// on a shape that the control would report.
using Mapsui.Nts;
using Mapsui.UI.Maui;

namespace Mapsui.UI.Objects
{
    public abstract class Drawable
    {
        public string Label { get; set; }
        public object Tag { get; set; }
        public Microsoft.Maui.Graphics.Color StrokeColor { get; set; }
        public float StrokeWidth { get; set; } = 1;
        public bool IsClickable { get; set; }
        public double MaxVisible { get; set; } = double.MaxValue;
        public IFeature Feature { get; } = new GeometryFeature();

        public event EventHandler<DrawableClickedEventArgs> Clicked;

        public bool RaiseClicked()
        {
            var args = new DrawableClickedEventArgs();
            Clicked?.Invoke(this, args);
            return args.Handled;
        }
    }
}

namespace Mapsui.UI.Maui
{
    using Mapsui.UI.Objects;

    public class DrawableClickedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class Polyline : Drawable
    {
        /// <summary>
        /// A plain list: changing it leaves Feature untouched, whereas Mapsui rebuilds the shape's
        /// feature when its positions change.
        /// </summary>
        public IList<Position> Positions { get; } = new List<Position>();
    }

    public class Polygon : Drawable
    {
        public IList<Position> Positions { get; } = new List<Position>();
        public Microsoft.Maui.Graphics.Color FillColor { get; set; }
    }

    public class Circle : Drawable
    {
        public Position Center { get; set; }
        public Distance Radius { get; set; }
        public double Quality { get; set; }
        public Microsoft.Maui.Graphics.Color FillColor { get; set; }
    }
}

namespace Mapsui.UI
{
    public class MapInfoEventArgs : EventArgs
    {
        public MapInfo MapInfo { get; set; }
        public bool Handled { get; set; }
    }

    public class TouchedEventArgs : EventArgs
    {
    }
}
