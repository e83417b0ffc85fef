// Stand-in for CommunityToolkit.Maui's UseMauiCommunityToolkit: the stand-in controls need no set-up.
namespace CommunityToolkit.Maui;

public static class AppBuilderExtensions
{
    public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
}
