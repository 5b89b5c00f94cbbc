namespace BranoTor.BrideLin.DataTypes
{
    /// <summary>
    /// Read from the embedded Resources/Text/BrideLinClientConfiguration.json.
    /// </summary>
    public class BrideLinClientConfiguration
    {
        /// <summary>
        /// Format string; "{0}" receives the port.
        /// </summary>
        public string BaseUrl { get; set; }

        public int Port { get; set; }

        /// <summary>
        /// File name of the client certificate next to the executable.
        /// </summary>
        public string CertificateFile { get; set; }
    }
}
