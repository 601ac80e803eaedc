// Stand-in for Syncfusion.Licensing. The real check talks to Syncfusion's licensing; this stand-in ships
// no key and validates nothing, so it can never mark anything licensed: whether a key was registered
// stays the caller's own record (SyncfusionLicense.IsRegistered).
namespace Syncfusion.Licensing;

public static class SyncfusionLicenseProvider
{
    public static void RegisterLicense(string licenseKey) { }
}
