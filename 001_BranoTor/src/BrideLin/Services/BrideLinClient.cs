/*
 * Wraps HTTPS calls to a local service that expects a client certificate. The constructor reads an
 * embedded JSON configuration, loads and installs a certificate found beside the running assembly,
 * and builds an HttpClient that presents it; any setup failure leaves Initialized false. Each
 * public API method serializes its payload to JSON, logs it, and passes the path, verb, optional
 * auth header and body to MakeRequest. MakeRequest maps the HTTP status, tries to deserialize a
 * typed payload through GetPayload, and otherwise hands back the raw content. Login and GetAccount
 * also keep the stored export directory in step with the session through RegistryService.
 */
using BranoTor.BrideLin.DataTypes;
using BranoTor.BrideLin.Exceptions;
using Newtonsoft.Json;
using PlatformBridge.DSCore.Models;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using SharedUtility;

namespace BranoTor.BrideLin.Services
{
    public class BrideLinClient : IBrideLinClient
    {
        private const string _configurationPath = "BranoTor.Resources.Text.BrideLinClientConfiguration.json";
        private HttpClient Client { get; set; }
        /// <summary>
        /// Set true only after the certificate-bearing client is built; while false, MakeRequest
        /// returns a Default-status response without touching the network.
        /// </summary>
        private bool Initialized { get; set; }

        public static string ConfigurationPath
        {
            get { return _configurationPath; }
        }

        // ********************************* Public client interface **********************************
        public BrideLinClient()
        {
            // A null configuration falls back to a plain HttpClient with no base address, and
            // Initialized stays false, so every later request short-circuits.
            var config = EmbeddedResources.GetFromJson<BrideLinClientConfiguration>(_configurationPath);
            if (config == null)
            {
                Initialized = false;
                Client = new HttpClient();
                return;
            }

            var uploaderUrl = string.Format(config.BaseUrl, config.Port);
            try
            {
                var service = new CertificateService();

                // The configured certificate file name is resolved against the folder of the
                // executing assembly.
                var certPath = GetCertificateFilePath(config.CertificateFile);
                var certificate = service.LoadCertificate(certPath);
                // InstallCertificate takes the certificate by ref, and whatever instance it leaves
                // is the one attached to the handler below; on failure the constructor returns
                // before Initialized is set, so it stays false.
                if (!service.InstallCertificate(ref certificate))
                {
                    Logging.LogError("Could not load or install certificate.");
                    return;
                }

                // With Manual, only certificates added to ClientCertificates are offered to the
                // server, and the server's own certificate is judged by
                // CertificateService.ValidateCertificate rather than default validation.
                var handler = new HttpClientHandler()
                {
                    ClientCertificateOptions = ClientCertificateOption.Manual,
                    ServerCertificateCustomValidationCallback = (sender, cert, certChain, errors)
                        => CertificateService.ValidateCertificate(sender, cert, certChain, errors)
                };
                
                handler.ClientCertificates.Add(certificate);
                // Relative paths such as "api/config" resolve against this address; a base that
                // does not end in '/' has its last segment replaced by the path.
                Client = new HttpClient(handler) { BaseAddress = new Uri(uploaderUrl) };
                Initialized = true;
            }
            catch (Exception ex)
            {
                // Any setup exception, such as a missing file or a malformed URL, ends here with
                // an uninitialized plain client, so later calls return Default status instead of
                // throwing.
                Logging.LogError(ex.Message);
                Logging.LogError("DS Share client could not be configured. DS Share will not work.");
                Initialized = false;
                Client = new HttpClient();
            }
        }

        // ----------------- Api calls ---------------------
        public async Task<ServerResponse<ConfigurationPayload>> GetConfiguration()
        {
            ServerResponse<ConfigurationPayload> response = await MakeRequest<ConfigurationPayload>("api/config", HttpMethod.Get);
            
            // The whole response, including the deserialized payload, is written to the info log.
            Logging.LogInfo(JsonConvert.SerializeObject(response));
            
            return response;
        }

        public async Task<ServerResponse<AccountPayload>> GetAccount()
        {
            ServerResponse<AccountPayload> response = await MakeRequest<AccountPayload>("api/account", HttpMethod.Get);
            
            // An Unauthorized answer clears the stored export directory, so none is recorded until
            // a later successful Login stores one again.
            if(response.StatusCode == StatusCode.Unauthorized)
            {
                RegistryService.DeleteExportDirectory();
            }

            return response;
        }

        public async Task<ServerResponse<ErrorPayload>> Login(string username, string password, string region)
        {
            try
            {
                // Credentials travel only in the Basic authorization header; the JSON body carries
                // just the region.
                var header = AuthorizationService.MakeBasicAuthHeader(username, password);
                var payload = new LoginPayload { Region = region };
                string body = JsonConvert.SerializeObject(payload);
                Logging.LogInfo("Request body for login call: " + body);
                var response = await MakeRequest<ErrorPayload>("api/login", HttpMethod.Post, header, body);
                if (response.StatusCode == StatusCode.InternalServerError && response.Payload != null)
                {
                    Logging.LogInfo(JsonConvert.SerializeObject(response.Payload));
                }

                // ResponseContent is non-null only when MakeRequest could not build an
                // ErrorPayload from the body, so the export folder is read only in that case.
                if (response.StatusCode.IsSuccessful() && response.ResponseContent != null)
                {
                    var raw = await response.ResponseContent.ReadAsStringAsync();
                    if (string.IsNullOrEmpty(raw))
                    {
                        Logging.LogError("The response of the successful login request did not contain the export directory.");
                    }
                    else
                    {
                        // The body is read as a flat JSON object of string values; only the
                        // "ExportFolder" key is used, and if it is absent nothing is stored.
                        var dictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(raw);
                        if(dictionary.TryGetValue("ExportFolder", out var exportDirectory))
                        {
                            RegistryService.SetExportDirectory(exportDirectory);
                        }
                    }
                }

                return response;
            }
            catch (Exception ex)
            {
                Logging.LogError(ex.Message);
                // Any exception here, including one from reading or parsing the body, becomes a
                // Default-status response with neither payload nor content.
                return new ServerResponse<ErrorPayload>(StatusCodeExtensions.Default, null, null);
            }
        }

        public async Task<ServerResponse<EmptyPayload>> RegisterDevice(string deviceName, IDictionary<string, string> deviceIdentifiers)
        {     
            var payloadObj = new RegisterDevicePayload { DeviceName = deviceName, DeviceIdentifiers = deviceIdentifiers };
          
            string payloadJson;
            try
            {
                // A serialization failure is reported as a Default-status response and nothing is
                // sent; the later POST methods follow the same pattern.
                payloadJson = JsonConvert.SerializeObject(payloadObj);
            }
            catch (Exception ex)
            {
                Logging.LogError(ex.Message);
                return new ServerResponse<EmptyPayload>(StatusCodeExtensions.Default, null, null);
            }
                                    
            Logging.LogInfo("Request body for register device call: " + payloadJson);
            return await MakeRequest<EmptyPayload>("api/registerDevice", HttpMethod.Post, null, payloadJson);
        }
                
        public async Task<ServerResponse<EmptyPayload>> Logout()
        {
            // Logout sends DELETE with no body and no authorization header.
            return await MakeRequest<EmptyPayload>("api/logout", HttpMethod.Delete);
        }

        public async Task<ServerResponse<EmptyPayload>> UpdateDeviceName(string newDeviceName)
        {
            var payloadObj = new DeviceNamePayload {DeviceName = newDeviceName};
            string payloadJson;
            try
            {
                payloadJson = JsonConvert.SerializeObject(payloadObj);
            }
            catch (Exception ex)
            {
                Logging.LogError(ex.Message);
                return new ServerResponse<EmptyPayload>(StatusCodeExtensions.Default, null, null);
            }
            
            Logging.LogInfo("Request body for update device name call: " + payloadJson);
            return await MakeRequest<EmptyPayload>("api/deviceName", HttpMethod.Post, null, payloadJson);
        }

        public async Task<ServerResponse<EmptyPayload>> UpdateAssetData(IDictionary<string, string> assetData)
        {
            // The asset dictionary is wrapped in SerialNumberPayload and posted to
            // "api/serialNumber".
            var payloadObj = new SerialNumberPayload(assetData);
            string payloadJson;
            try
            {
                payloadJson = JsonConvert.SerializeObject(payloadObj);
            }
            catch (Exception ex)
            {
                Logging.LogError(ex.Message);
                return new ServerResponse<EmptyPayload>(StatusCodeExtensions.Default, null, null);
            }

            Logging.LogInfo("Request body for serial number call: " + payloadJson);
            return await MakeRequest<EmptyPayload>("api/serialNumber", HttpMethod.Post, null, payloadJson);
        }

        public async Task<ServerResponse<EmptyPayload>> SendSoftwareList(IList<Software> installedSoftware)
        {
            var payloadObj = new SoftwarePayload {InstalledSoftware = installedSoftware};
            // RemoveExecutablePaths runs before serialization, and NullValueHandling.Ignore omits
            // any property left null instead of writing it as null.
            payloadObj.RemoveExecutablePaths();
            string payloadJson;
            try
            {
                payloadJson = JsonConvert.SerializeObject(payloadObj, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });
            }
            catch (Exception ex)
            {
                Logging.LogError(ex.Message);
                return new ServerResponse<EmptyPayload>(StatusCodeExtensions.Default, null, null);
            }

            Logging.LogInfo("Request body for software call: " + payloadJson);
            return await MakeRequest<EmptyPayload>("api/software", HttpMethod.Post, null, payloadJson);
        }

        public async Task<ServerResponse<EmptyPayload>> SignalOpenProcessEnded(bool success, string softwareGuid, string fileName)
        {
            // State carries the success flag; a null softwareGuid or fileName is omitted from the
            // JSON.
            var payloadObj = new OpenResponse { State = success, SoftwareGuid = softwareGuid, FileName = fileName };
            string payloadJson;
            try
            {
                payloadJson = JsonConvert.SerializeObject(payloadObj, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });
            }
            catch (Exception ex)
            {
                Logging.LogError(ex.Message);
                return new ServerResponse<EmptyPayload>(StatusCodeExtensions.Default, null, null);
            }

            Logging.LogInfo("Request body for openProcess call: " + payloadJson);
            return await MakeRequest<EmptyPayload>("api/openProcess", HttpMethod.Post, null, payloadJson);
        }
        

        // **************************** Private helpers *********************************
        private async Task<ServerResponse<T>> MakeRequest<T>(string path, HttpMethod method, AuthenticationHeaderValue header = null, string body = null) where T : class
        {
            // An uninitialized client gives callers Default status with null payload and content,
            // the same shape as the failure paths below.
            if (!Initialized)
            {
                return new ServerResponse<T>(StatusCodeExtensions.Default, null, null);
            }

            Logging.LogInfo("Call to LightningUploaderService: " + path);

            // Starts as default(StatusCode) so that if SendAsync throws before any mapping, the
            // catch block sees this unmapped value.
            StatusCode statusCode = default(StatusCode);
            HttpResponseMessage response = null;
            try
            {
                var message = new HttpRequestMessage(method, path);
                if (header != null)
                {
                    message.Headers.Authorization = header;
                }
                if (body != null)
                {
                    // The body's encoding, and the charset it declares, follow Encoding.Default on
                    // the running platform.
                    message.Content = new StringContent(body, Encoding.Default, "application/json");
                }

                response = await Client.SendAsync(message);

                var responseCode = (int)response.StatusCode;
                Logging.LogInfo($"Received response with status code {responseCode}.");
                // The code is mapped before the success check so the catch block still has it when
                // EnsureSuccessStatusCode throws.
                statusCode = StatusCodeExtensions.FromInt(responseCode);
                // An unsuccessful code leaves by exception into the catch block, where
                // UnsuccessfulStatusCodeException is logged only at debug level.
                statusCode.EnsureSuccessStatusCode();
                T payload = await GetPayload<T>(response);
                HttpContent responseContent = null;
                // Raw content is kept only when no typed payload could be read, letting callers
                // such as Login parse the body themselves.
                if (payload == null)
                {
                    responseContent = response.Content;
                }
                return new ServerResponse<T>(statusCode, payload, responseContent);
            }
            catch (Exception ex)
            {
                // when the status code is not sufficient
                if (ex is UnsuccessfulStatusCodeException)
                {
                    Logging.LogDebug(ex.Message);
                }
                else
                {
                    Logging.LogError(ex.Message);
                }

                // If IsInvalid flags the mapped status, Default replaces it and the caller gets no
                // payload or content.
                if (statusCode.IsInvalid())
                {
                    statusCode = StatusCodeExtensions.Default;
                }
                else if (response != null)
                {
                    // if T is ErrorPayload
                    if (typeof(T) == typeof(ErrorPayload))
                    {
                        T payload = await GetPayload<T>(response);
                        return new ServerResponse<T>(statusCode, payload, null);
                    }
                    return new ServerResponse<T>(statusCode, null, response.Content);
                }
                return new ServerResponse<T>(statusCode, null, null);
            }
        }

        /// <summary>
        /// Reads the whole body as a string and deserializes it into T; any read or parse error is
        /// logged and yields null, which MakeRequest treats as no payload.
        /// </summary>
        private static async Task<T> GetPayload<T>(HttpResponseMessage response) where T : class
        {
            try
            {
                var raw = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<T>(raw);
            }
            catch (Exception ex)
            {
                Logging.LogError(ex.Message);
                return null;
            }                        
        }

        // certificate lies next to the executing assembly
        private static string GetCertificateFilePath(string fileName)
        {
            try
            {
                // Location is the loaded assembly's file path, e.g. C:\App\BranoTor.dll with
                // fileName "client.pfx" gives C:\App\client.pfx.
                string assemblyLocation = Assembly.GetExecutingAssembly().Location;

                string folderLocation = System.IO.Path.GetDirectoryName(assemblyLocation);

                return System.IO.Path.Combine(folderLocation, fileName);
            }
            catch (Exception ex)
            {
                Logging.LogError(ex.Message);
                // A null path flows back to the constructor and on into LoadCertificate.
                return null;
            }
        }

    }

}
