// Stand-in for SkiaSharp.Views.Maui.Controls' UseSkiaSharp: the app uses no SkiaSharp view, so
// there are no handlers to add.
namespace SkiaSharp.Views.Maui.Controls.Hosting;

public static class AppHostBuilderExtensions
{
    public static MauiAppBuilder UseSkiaSharp(this MauiAppBuilder builder) => builder;
}
