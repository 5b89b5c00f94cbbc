/*
 * Creates a fresh BrideLinClient per call, repeating its configuration and certificate setup each
 * time.
 */
namespace BranoTor.BrideLin.Services
{
    public static class IBrideLinClientFactory
    {
        public static IBrideLinClient Create()
        {
            return new BrideLinClient();
        }
    }
}
