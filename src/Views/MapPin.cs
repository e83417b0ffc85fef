using Mapsui.UI.Maui;

namespace BrideZa.Views;

/// <summary>
/// A pin for a shared position: the sender's identifier, the embedded icon resource it is drawn
/// with, and whether its callout shows.
/// </summary>
public class MapPin : Pin
{
    public string UniqueIdentifier { get; set; }

    public string IconImageKey { get; set; }

    public bool DisplayCallout { get; set; }
}
