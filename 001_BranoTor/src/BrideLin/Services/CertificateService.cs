/*
 * Loads a certificate from a Base64 or PEM text file, adds it to the current user's personal store
 * unless one with the fixed subject name is already there, and removes it again. It also supplies
 * a TLS validation callback that pins the peer to one exact subject. The load, install and
 * uninstall methods log failures and return null or false instead of throwing.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BranoTor.BrideLin.Services
{
    public class CertificateService
    {
        /// <summary>
        /// Search text for FindBySubjectName in both install and uninstall; that lookup matches
        /// certificates whose subject name contains this text.
        /// </summary>
        private const string _certificateName = "CEREC Uploader";
        /// <summary>
        /// Compared by exact string equality in ValidateCertificate, so any difference in component
        /// order or spacing makes every peer fail.
        /// </summary>
        private const string _certificateSubject = "CN=DS Monitor Connector, OU=Lightning Core Storage and Sync, O=Northwind.example, L=Hamburg, C=Germany";

        public X509Certificate2? LoadCertificate(string path)
        {
            try
            {
                // Only the PEM header and footer are stripped; line breaks left inside the body
                // are accepted because Convert.FromBase64String skips whitespace.
                string base64Data = File.ReadAllText(path);
                base64Data = base64Data.Replace("-----BEGIN CERTIFICATE-----", string.Empty);
                base64Data = base64Data.Replace("-----END CERTIFICATE-----", string.Empty);
                base64Data = base64Data.Trim();

                // The password is empty, and the private key goes into the user key set,
                // exportable and persisted rather than removed when this object is disposed.
                return new X509Certificate2(Convert.FromBase64String(base64Data), string.Empty, X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            }
            catch (Exception e)
            {
                // A missing file and malformed Base64 or certificate data all end here and yield
                // null.
                SharedUtility.Logging.LogError(e.Message);
                return null;
            }


        }

        public bool InstallCertificate(ref X509Certificate2? certificate)
        {
            if (certificate == null)
            {
                SharedUtility.Logging.LogError("The certificate is invalid.");
                return false;
            }
            try
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);

                // validOnly is true, so a stored certificate that fails chain validation is not
                // found and a new copy is added.
                X509Certificate2Collection collection = store.Certificates.Find(X509FindType.FindBySubjectName, _certificateName, true);
                if (collection != null && collection.Count > 0)
                {
                    if (collection.Count > 1)
                    {
                        SharedUtility.Logging.LogWarn("There are multiple certificates named CEREC Uploader.");
                    }
                    // Hands the caller the store's copy in place of the certificate it passed in.
                    certificate = collection[0];
                    store.Close();
                    SharedUtility.Logging.LogDebug("DS Share certificate is already installed.");
                    return true;
                }

                store.Add(certificate);
                store.Close();
                return true;
            }
            catch (Exception e)
            {
                SharedUtility.Logging.LogError(e.Message);
                return false;
            }

        }

        public bool UninstallCertificate(X509Certificate2? certificate)
        {
            if (certificate == null)
            {
                SharedUtility.Logging.LogError("The certificate is invalid.");
                return false;
            }

            try
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);

                // With several matches, every match is removed; with zero or one, only the passed
                // certificate is removed.
                X509Certificate2Collection collection = store.Certificates.Find(X509FindType.FindBySubjectName, _certificateName, true);

                if (collection == null)
                {
                    SharedUtility.Logging.LogInfo("Certificate is not installed.");
                    return true;
                }

                if (collection.Count > 1)
                {
                    SharedUtility.Logging.LogWarn("There are multiple certificates named CEREC Uploader.");
                    foreach (X509Certificate2 cert in collection)
                    {
                        store.Remove(cert);
                    }
                }
                else
                {
                    store.Remove(certificate);
                }



                store.Close();
                return true;
            }
            catch (Exception e)
            {
                SharedUtility.Logging.LogError(e.Message);
                return false;
            }

        }

        public static bool ValidateCertificate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
        {
            // A missing certificate or one whose subject is not exactly the pinned name is
            // rejected before the policy errors are checked.
            if (certificate?.Subject != _certificateSubject)
            {
                return false;
            }

            // Chain errors alone are accepted, so the pinned subject passes even without a trusted
            // root; a name mismatch or a missing remote certificate is rejected.
            if (errors == SslPolicyErrors.None || errors == SslPolicyErrors.RemoteCertificateChainErrors)
            {
                return true;
            }

            return false;
        }
    }
}
