// Stand-in for the CRM licence server: it can't be reached from here, so every verification is refused.
namespace Calleria.Activation
{
    public static class LicenseVerification
    {
        public static objActivationResponce getObjLinceseData(long customerId)
        {
            return new objActivationResponce { Error = true, Message = "Licence verification of customer " + customerId + " refused by the licence server" };
        }
    }
}
