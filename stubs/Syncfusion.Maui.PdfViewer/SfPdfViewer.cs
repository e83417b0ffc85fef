// Stand-in for Syncfusion.Maui.PdfViewer's SfPdfViewer: keeps the document stream it is given
// (no rendering).
namespace Syncfusion.Maui.PdfViewer;

public class SfPdfViewer : View
{
    Stream document;

    public void LoadDocument(Stream documentStream)
    {
        document = documentStream;
    }
}
