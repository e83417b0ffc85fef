// Stand-in for SharpKml.Dom (package SharpKml), written from FileHandling: the element kinds a KML file is read into.
using System.Globalization;

namespace SharpKml.Dom;

/// <summary>A KML element of a kind this reader knows, with the known elements inside it.</summary>
public class Element
{
    public Element Parent { get; internal set; }
    public List<Element> Children { get; } = [];
}

/// <summary>The &lt;kml&gt; root.</summary>
public class Kml : Element
{
}

/// <summary>An element with a &lt;name&gt;: Document, Folder or Placemark.</summary>
public class NamedElement : Element
{
    public string Name { get; internal set; }
}

public class Document : NamedElement
{
}

public class Folder : NamedElement
{
}

public class Placemark : NamedElement
{
}

/// <summary>A geometry whose &lt;coordinates&gt; are read: Point, LineString or LinearRing.</summary>
public class CoordinateGeometry : Element
{
    public List<Vector> Coordinates { get; } = [];
}

public class Point : CoordinateGeometry
{
}

public class LineString : CoordinateGeometry
{
}

public class LinearRing : CoordinateGeometry
{
}

/// <summary>Its outer ring comes first among its children, then the inner rings.</summary>
public class Polygon : Element
{
}

/// <summary>One "longitude,latitude[,altitude]" tuple of a &lt;coordinates&gt; list.</summary>
public class Vector
{
    public double Latitude { get; internal set; }
    public double Longitude { get; internal set; }
    public double? Altitude { get; internal set; }

    internal static Vector Parse(string tuple)
    {
        var parts = tuple.Split(',').Select(p => double.Parse(p, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
        return new Vector { Longitude = parts[0], Latitude = parts[1], Altitude = parts.Length > 2 ? parts[2] : null };
    }
}
