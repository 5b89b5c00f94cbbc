/*
 * Exposes the shared pipe name and certificate file name as read-only static properties backed by
 * constants.
 */
namespace PlatformBridge.DSCore
{
    public static class DSCoreConstants
    {
        private const string _dsCorePipeName = "BranoTor-DSCore-Pipe";
        private const string _certificateFileName = "ds_monitor.crt";

        public static string DSCorePipeName { get; } = _dsCorePipeName;
        public static string CertificateFileName { get; } = _certificateFileName;
    }
}
