// Stand-in for Syncfusion (not served by NuGet here): the licence call only records the key, it checks nothing.
namespace Syncfusion.Licensing;

public static class SyncfusionLicenseProvider
{
    public static string? RegisteredKey { get; private set; }

    public static void RegisterLicense(string licenseKey) => RegisteredKey = licenseKey;
}
