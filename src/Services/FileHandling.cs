/*
 * Loads a fixed KML document held in a string constant into SharpKml and walks every element of
 * its root. The loop body is empty, and any exception from loading or walking is caught and
 * swallowed in the constructor.
 */
using System.Text.Json;
using SharpKml.Dom;
using SharpKml.Engine;

namespace BrideZa.Services;

public class FileHandling
{
    /// <summary>
    /// A single placemark holding one polygon with an outer ring and an inner ring, which makes a
    /// hollow box; each ring repeats its first coordinate as its last to close it.
    /// </summary>
    private const string Xml =
        """
        <?xml version='1.0' encoding='UTF-8'?>
        <kml xmlns='http://www.opengis.net/kml/2.2'>
          <Document>
            <name>Polygon.kml</name>
            <open>0</open>
            <Placemark>
              <name>hollow box</name>
              <Polygon id='TestPolygon'>
                <extrude>1</extrude>
                <altitudeMode>relativeToGround</altitudeMode>
                <outerBoundaryIs>
                  <LinearRing>
                    <coordinates>
                      -122.366278,37.818844,30
                      -122.365248,37.819267,30
                      -122.365640,37.819861,30
                      -122.366669,37.819429,30
                      -122.366278,37.818844,30
                    </coordinates>
                  </LinearRing>
                </outerBoundaryIs>
                <innerBoundaryIs>
                  <LinearRing>
                    <coordinates>
                      -122.366212,37.818977,30
                      -122.365424,37.819294,30
                      -122.365704,37.819731,30
                      -122.366488,37.819402,30
                      -122.366212,37.818977,30
                    </coordinates>
                  </LinearRing>
                </innerBoundaryIs>
              </Polygon>
            </Placemark>
          </Document>
        </kml>
        """;

    public FileHandling()
    {
        try
        {
            KmlFile kml;
            // The constant is encoded as UTF-8, which matches the encoding its XML declaration
            // states.
            using (var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(Xml)))
            {
                kml = KmlFile.Load(stream);
            }
            // Flatten yields the root and all of its descendant elements.
            foreach (var element in kml.Root.Flatten())
            {

            }
        }
        catch (Exception)
        {
        }
    }


}
