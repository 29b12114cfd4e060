// Stand-in for the product's licence server. It verifies nothing and refuses every licence it is
// asked about, so no licence check can pass through it.
namespace LicenseServer
{
    public static class LicenseServerClient
    {
        public static bool Verify(string licence, out string reason)
        {
            reason = "The licence server refused the licence.";
            return false;
        }
    }
}
