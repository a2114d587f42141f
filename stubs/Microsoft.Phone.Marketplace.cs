// Stand-in for the marketplace licence (Microsoft.Phone.Marketplace.LicenseInformation). No
// marketplace answers here, so the app is never taken as bought: it always runs in trial mode.
namespace Microsoft.Phone.Marketplace
{
    public class LicenseInformation
    {
        public bool IsTrial()
        {
            return true;
        }
    }
}
