// Stand-in for BruTile.Wmts: reads a WMTS capabilities document and gives one tile source per
// layer it lists, named by the layer's title (else its identifier). No tile is fetched.
using System.Xml.Linq;
using BruTile.Web;

namespace BruTile.Wmts;

public enum BoundingBoxAxisOrderInterpretation
{
    Natural
}

public static class WmtsParser
{
    public static IEnumerable<HttpTileSource> Parse(Stream source, BoundingBoxAxisOrderInterpretation bbaoi)
    {
        var document = XDocument.Load(source);
        var sources = new List<HttpTileSource>();
        foreach (var layer in document.Descendants().Where(e => e.Name.LocalName == "Layer" && e.Parent?.Name.LocalName == "Contents"))
        {
            var name = layer.Elements().FirstOrDefault(e => e.Name.LocalName == "Title")?.Value
                       ?? layer.Elements().FirstOrDefault(e => e.Name.LocalName == "Identifier")?.Value;
            sources.Add(new HttpTileSource(name));
        }
        return sources;
    }
}
