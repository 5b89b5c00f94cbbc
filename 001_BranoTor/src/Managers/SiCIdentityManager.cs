/*
 * Keeps a persistent device identity, made of a hardware fingerprint and a generated UUID, in a
 * JSON file inside a configuration folder. SetConfigurationPath is the single entry point and
 * works only once. It creates the folder if it is missing, writes a new identity if there is no
 * file, and reads the identity back. If the stored fingerprint differs from the current hardware
 * fingerprint, it rewrites the file. MyIdentity and IdentityIsValid are set only when both fields
 * are non-blank. File and fingerprint failures are logged and turned into null or false instead of
 * being thrown.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using SharedUtility;
using Thinktecture.Net.NetworkInformation.Adapters;
using SharedUtility.ServiceMessage;

namespace BranoTor.Managers
{
    /// <summary>
    /// Required.Always makes deserialization throw if either key is missing, and ReadIdentity turns
    /// that into a null result.
    /// </summary>
    public class Identity
    {
        [JsonProperty(PropertyName = "FingerPrint", Required = Required.Always)]
        public string FingerPrint { get; set; }
        [JsonProperty(PropertyName = "UUID", Required = Required.Always)]
        public string UUID { get; set; }
    }

    internal class SiCIdentityManager
    {
        /// <summary>
        /// Prefix placed before every generated UUID.
        /// </summary>
        private const string _devicePrefix = "DSMON-";
        /// <summary>
        /// Stays null until SetConfigurationPath is called, and serves as the flag that the path
        /// has been set.
        /// </summary>
        private string _configFolderName = null;

        /// <summary>
        /// Static and shared. It starts as a bare file name and becomes the full path inside the
        /// config folder on the first SetConfigurationPath call.
        /// </summary>
        private static string _identityFileName = @"conf.service.BranoTor.Identity.json";

        #region ctor

        private SiCIdentityManager()
        {
        }

        // The instance is most likely read when the DS_Monitor is started and is not changed
        private static readonly SiCIdentityManager _instance = new SiCIdentityManager();

        public static SiCIdentityManager Instance
        {
            get
            {
                return _instance;
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Stays null until SetConfigurationPath succeeds.
        /// </summary>
        public Identity MyIdentity { get; private set; }

        public bool IdentityIsValid { get; private set; }

        #endregion

        #region public methods

        // SetConfigurationPath intializes the Configfile Path.
        // Will return true, if initialization is successfull
        // Will return false, once the Configuration Path has been already set
        public bool SetConfigurationPath(string path)
        {
            // _configFolderName is set before validation, so a second call returns false even when
            // the first call failed to produce a valid identity.
            if (_configFolderName != null)
            {
                return false; // Path has already been set
            }

            // Make sure the path exists, this should've been done by the installer
            if (!Directory.Exists(path))
            {
                // The hidden attribute is applied only when this code creates the folder; an
                // existing folder keeps its attributes.
                DirectoryInfo di = Directory.CreateDirectory(path);
                di.Attributes = FileAttributes.Hidden | FileAttributes.Directory;
            }

            _configFolderName = path;
            _identityFileName = Path.Combine(_configFolderName, _identityFileName);

            Identity identity = null;

            // Add default Config if it does not exist already
            if (!File.Exists(_identityFileName))
            {
                // The write result is ignored. If writing fails, ReadIdentity logs the error and
                // returns null, and the method returns false.
                this.WriteIdentity(this.CreateNewIdentity());
            }
            identity = this.ReadIdentity();

            // The UUID is kept and only the fingerprint is replaced. If the current fingerprint is
            // null, Equals returns false, null is written to the file, and the validation below
            // fails.
            if (identity != null && identity.FingerPrint != null)
            {
                var currentFingerPrint = this.GetFingerPrint();
                if (!identity.FingerPrint.Equals(currentFingerPrint))
                {
                    identity.FingerPrint = currentFingerPrint;
                    this.WriteIdentity(identity);
                }
            }

            if (this.IsIdentityValid(identity))
            {
                this.MyIdentity = identity;
                this.IdentityIsValid = true;
                return true;
            }
            return false;
        }
        #endregion

        #region private Methods

        /// <summary>
        /// Any exception while building the fingerprint is logged, and null is returned.
        /// </summary>
        private string GetFingerPrint()
        {
            string fingerPrint = null;
            try
            {
                NetworkInterfaceInformation netWorkInterface = new NetworkInterfaceInformation();
                Evvovik.HardwareInfo.HardwareFingerprint hWFingerprint = new Evvovik.HardwareInfo.HardwareFingerprint(netWorkInterface);
                if (hWFingerprint != null)
                {
                    fingerPrint = hWFingerprint.Fingerprint;
                }
            }
            catch (Exception ex)
            {
                Logging.LogError(ex.Message);
            }
            return fingerPrint;
        }

        private Identity CreateNewIdentity()
        {
            // Produces a UUID such as DSMON-1B4E28BA-2FA1-11D2-883F-0016D3CCA427, which is the
            // prefix plus a new GUID in upper case.
            return new Identity { FingerPrint = this.GetFingerPrint(), UUID = _devicePrefix + Guid.NewGuid().ToString().ToUpper() };
        }

        private bool WriteIdentity(Identity identity)
        {
            try
            {
                string sIdentity = JsonConvert.SerializeObject(identity, Newtonsoft.Json.Formatting.Indented);
                // Overwrites the whole file each time.
                File.WriteAllText(_identityFileName, sIdentity);
                return true;
            }
            catch (Exception ex)
            {
                Logging.LogError(ex.Message);
                return false;
            }
        }

        private Identity ReadIdentity()
        {
            try
            {
                string sIdentity = File.ReadAllText(_identityFileName);
                return JsonConvert.DeserializeObject<Identity>(sIdentity);
            }
            catch (Exception ex)
            {
                Logging.LogError(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Fields that are blank or whitespace only count as missing.
        /// </summary>
        private bool IsIdentityValid(Identity identity)
        {
            if (identity == null)
            {
                return false;
            }
            // Add Stuff that are needed for the identity to be valid
            if (string.IsNullOrWhiteSpace(identity.FingerPrint))
            {
                return false;
            }
            if (string.IsNullOrWhiteSpace(identity.UUID))
            {
                return false;
            }
            return true;
        }
        #endregion
    }
}
