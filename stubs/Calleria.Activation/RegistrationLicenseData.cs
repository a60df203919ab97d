// Stand-in for the suite's licensing library: this outlet has no registration on this machine.
namespace Calleria.Activation
{
    public static class RegistrationLicenseData
    {
        public static objActivationResponce getData(string path)
        {
            return new objActivationResponce { Error = true, Message = "Outlet is not registered" };
        }
    }
}
