// Stand-in for the suite's licensing library (Calleria.Activation) and the CRM licence server behind it,
// which can't be had here: it holds only the members the service reads, registers nothing and grants nothing.
namespace Calleria.Activation
{
    public class objActivationResponce
    {
        public long CustomerId = 0;
        public string SecureId = "";
        public bool Error = false;
        public string Message = "";
        public int ServerType = 0;
        public string HQServerURL = "";
        public long HQParentCustomerId = 0;
    }
}
