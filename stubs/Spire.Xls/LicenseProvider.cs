// Stand-in for Spire.License's LicenseProvider: keeps the key it is given; it checks nothing and grants nothing.
namespace Spire.License
{
    public static class LicenseProvider
    {
        internal static string Key { get; private set; }

        public static void SetLicenseKey(string key)
        {
            Key = key;
        }
    }
}
