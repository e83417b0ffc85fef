// Stand-in for Android's Android.App attributes (Mono.Android): they only mark the classes here.
namespace Android.App;

[AttributeUsage(AttributeTargets.Class)]
public sealed class ActivityAttribute : Attribute
{
    public string Theme { get; set; }

    public bool MainLauncher { get; set; }

    public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }

    public Android.Content.PM.LaunchMode LaunchMode { get; set; }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class ApplicationAttribute : Attribute
{
}
