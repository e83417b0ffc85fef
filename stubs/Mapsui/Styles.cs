// Stand-in for Mapsui.Styles: colours, brushes, pens and the styles the app puts on features and
// layers. Nothing is drawn; what is set is kept.
namespace Mapsui.Styles;

/// <summary>
/// An RGBA colour (0-255 each) that compares by value, so it can key a dictionary.
/// </summary>
public record Color(int R, int G, int B, int A)
{
    public static Color Transparent { get; } = new(0, 0, 0, 0);
    public static Color Black { get; } = new(0, 0, 0, 255);
    public static Color White { get; } = new(255, 255, 255, 255);
    public static Color Gray { get; } = new(128, 128, 128, 255);
    public static Color Red { get; } = new(255, 0, 0, 255);
    public static Color Orange { get; } = new(255, 165, 0, 255);
    public static Color Yellow { get; } = new(255, 255, 0, 255);
    public static Color Green { get; } = new(0, 128, 0, 255);
    public static Color Blue { get; } = new(0, 0, 255, 255);
    public static Color Violet { get; } = new(238, 130, 238, 255);
}

public enum FillStyle
{
    Solid,
    Cross,
    Bitmap,
    BitmapRotated
}

public enum PenStyle
{
    Solid,
    DashDotDot
}

public enum PenStrokeCap
{
    Butt,
    Round
}

public enum CalloutType
{
    Single,
    Detail
}

public class Brush
{
    public Brush()
    {
    }

    public Brush(Color color)
    {
        Color = color;
    }

    public Color Color { get; set; }
    public Color Background { get; set; }
    public FillStyle FillStyle { get; set; }
    public int BitmapId { get; set; } = -1;
}

public class Pen
{
    public Pen()
    {
    }

    public Pen(Color color, double width = 1)
    {
        Color = color;
        Width = width;
    }

    public Color Color { get; set; }
    public double Width { get; set; } = 1;
    public PenStyle PenStyle { get; set; }
    public PenStrokeCap PenStrokeCap { get; set; }
    public float DashOffset { get; set; }
}

public interface IStyle
{
    bool Enabled { get; set; }
}

public class Style : IStyle
{
    public bool Enabled { get; set; } = true;
    public double MaxVisible { get; set; } = double.MaxValue;
    public float Opacity { get; set; } = 1;
}

public class VectorStyle : Style
{
    public Brush Fill { get; set; }
    public Pen Outline { get; set; }
}

public class SymbolStyle : VectorStyle
{
    public double SymbolScale { get; set; } = 1;
}

public class CalloutStyle : Style
{
}

public class LabelStyle : Style
{
    public enum HorizontalAlignmentEnum
    {
        Left,
        Center,
        Right
    }

    public string Text { get; set; }
    public double MaxWidth { get; set; }
    public double LineHeight { get; set; } = 1;
    public HorizontalAlignmentEnum HorizontalAlignment { get; set; } = HorizontalAlignmentEnum.Center;
    public Brush BackColor { get; set; }
    public Color ForeColor { get; set; } = Color.Black;
    public Pen Halo { get; set; }
    public bool CollisionDetection { get; set; }

    /// <summary>
    /// The text drawn for the feature: here always the style's own Text.
    /// </summary>
    public string GetLabelText(IFeature feature)
    {
        // The feature argument is ignored; Mapsui's LabelStyle would first use its LabelMethod or
        // the feature's LabelColumn value and fall back to Text only when neither is set.
        return Text;
    }
}
