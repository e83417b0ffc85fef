// Stand-in for Mapsui.Widgets (+ .ScaleBar, .PerformanceWidget): the widgets the app puts on the
// map. Nothing is drawn; what is set is kept.
namespace Mapsui.Widgets
{
    public interface IWidget
    {
    }

    public enum Alignment
    {
        Left,
        Center,
        Right
    }

    public enum HorizontalAlignment
    {
        Left,
        Center,
        Right
    }

    public enum VerticalAlignment
    {
        Top,
        Center,
        Bottom
    }

    public class WidgetTouchedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }
}

namespace Mapsui.Widgets.ScaleBar
{
    public class ScaleBarWidget : IWidget
    {
        public ScaleBarWidget(Map map)
        {
            Map = map;
        }

        public Map Map { get; }
        public Alignment TextAlignment { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
    }
}

namespace Mapsui.Widgets.PerformanceWidget
{
    public class PerformanceWidget : IWidget
    {
        public PerformanceWidget(Performance performance)
        {
            Performance = performance;
        }

        public Performance Performance { get; }

        /// <summary>
        /// Nothing in this stub raises WidgetTouched, where Mapsui fires it when the widget is
        /// tapped.
        /// </summary>
        public event EventHandler<WidgetTouchedEventArgs> WidgetTouched;
    }
}
