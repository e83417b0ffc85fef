// Stand-in for SharpKml.Engine (package SharpKml), written from FileHandling: KmlFile.Load(Stream).Root.Flatten().
using System.Xml.Linq;
using SharpKml.Dom;

namespace SharpKml.Engine;

public class KmlFile
{
    KmlFile(Element root)
    {
        Root = root;
    }

    public Element Root { get; }

    /// <summary>
    /// Reads the whole stream. Elements of a known kind keep their place; the children of any other
    /// element (outerBoundaryIs, innerBoundaryIs, ...) go to the nearest known element above them.
    /// </summary>
    public static KmlFile Load(Stream input)
    {
        var document = XDocument.Load(input);
        var root = Read(document.Root) ?? new Kml();
        Add(root, document.Root.Elements());
        return new KmlFile(root);
    }

    static void Add(Element parent, IEnumerable<XElement> elements)
    {
        foreach (var x in elements)
        {
            var element = Read(x);
            if (element == null)
            {
                Add(parent, x.Elements());
                continue;
            }
            element.Parent = parent;
            parent.Children.Add(element);
            Add(element, x.Elements());
        }
    }

    static Element Read(XElement x)
    {
        Element element = x.Name.LocalName switch
        {
            "kml" => new Kml(),
            "Document" => new Document(),
            "Folder" => new Folder(),
            "Placemark" => new Placemark(),
            "Point" => new Dom.Point(),
            "LineString" => new LineString(),
            "LinearRing" => new LinearRing(),
            "Polygon" => new Polygon(),
            _ => null,
        };
        if (element is NamedElement named)
            named.Name = x.Elements().FirstOrDefault(e => e.Name.LocalName == "name")?.Value.Trim();
        if (element is CoordinateGeometry geometry)
        {
            var text = x.Elements().FirstOrDefault(e => e.Name.LocalName == "coordinates")?.Value ?? "";
            foreach (var tuple in text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                geometry.Coordinates.Add(Vector.Parse(tuple));
        }
        return element;
    }
}

public static class ElementExtensions
{
    /// <summary>The element and every element inside it, depth first.</summary>
    public static IEnumerable<Element> Flatten(this Element element)
    {
        yield return element;
        foreach (var child in element.Children)
            foreach (var descendant in child.Flatten())
                yield return descendant;
    }
}
