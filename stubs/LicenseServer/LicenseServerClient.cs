// Stand-in for the product's licence server. It verifies nothing and refuses every licence it is
// asked about, so no licence check can pass through it.
namespace LicenseServer
{
    public static class LicenseServerClient
    {
        public const string RefusalReason = "The licence server refused the licence.";

        public static bool Verify(string licence, out string reason)
        {
            reason = RefusalReason;
            return false;
        }
    }
}
