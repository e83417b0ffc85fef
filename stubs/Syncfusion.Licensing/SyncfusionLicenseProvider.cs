// Stand-in for Syncfusion.Licensing: the app registers a key at start. This checks nothing and
// unlocks nothing; the stand-in controls do not ask for a licence.
namespace Syncfusion.Licensing;

public static class SyncfusionLicenseProvider
{
    public static void RegisterLicense(string licenseKey)
    {
    }
}
