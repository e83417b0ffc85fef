// Stand-in for CommunityToolkit.Maui's XAML namespace: the toolkit xmlns names the Views namespace.
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]
