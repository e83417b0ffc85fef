// Stand-in for Android's Android.Content.PM enums (Mono.Android), with Android's values.
namespace Android.Content.PM;

[Flags]
public enum ConfigChanges
{
    Orientation = 0x80,
    ScreenLayout = 0x100,
    UiMode = 0x200,
    ScreenSize = 0x400,
    SmallestScreenSize = 0x800,
    Density = 0x1000,
}

public enum LaunchMode
{
    Multiple = 0,
    SingleTop = 1,
    SingleTask = 2,
    SingleInstance = 3,
}
