// Stand-in for Syncfusion's XAML namespace as the app's XAML uses it: the sliders.
[assembly: XmlnsDefinition("http://schemas.syncfusion.com/maui", "Syncfusion.Maui.Sliders")]
