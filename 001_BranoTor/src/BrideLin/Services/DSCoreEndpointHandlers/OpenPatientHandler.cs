/*
 * Serves the open-patient endpoint, where a validated request names installed software by GUID.
 * That software is started with the patient's data as command-line arguments. A toast announces
 * the start and is closed by a background wait, limited to two minutes, that watches for the
 * software's instance to appear. The response therefore returns right after the process starts and
 * does not tell whether the instance opened. Software whose name contains "connect" is refused
 * while an instance of it is already running.
 */
using BranoTor.BrideLin.DataTypes;
using BranoTor.BrideLin.Helper;
using BranoTor.Toast;
using PlatformBridge.DSCore;
using PlatformBridge.DSCore.Models;
using PlatformBridge.Pipes;
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using static VelbeTra.VelbeTraWrapper;
using static SharedUtility.Logging;

namespace BranoTor.BrideLin.Services.DSCoreEndpointHandlers
{
    /*
     * The OpenPatientHandler class handles requests on the open patient endpoint.
     */
    public class OpenPatientHandler
    {
        /*
         * This method handles requests on the open patient endpoint. The request is a JSON string.
         * The requested software is started with the patient data as command line arguments,
         * and a notification is shown until an instance of the software has opened.
         */
        public static DSCoreInternalMessage<OpenPatientResponse> HandleRequest(DSCoreInternalMessage<object> message)
        {

            // Null here means a null message or a wrong endpoint; a body that fails to deserialize
            // arrives with Data null and is answered with its own error below.
            DSCoreInternalMessage<OpenPatientRequest> typedMessage = RequestHandling.GetTypedRequestMessage<OpenPatientRequest>(message, DSCoreEndpoint.OpenPatient);
            if (typedMessage == null)
            {
                LogError($"Incoming message had unexpected type.");
                return DSCoreInternalMessage<OpenPatientResponse>.InternalError(DSCoreEndpoint.OpenPatient, $"Incoming message was invalid.");
            }

            OpenPatientRequest? request = typedMessage.Data;

            if (request == null)
            {
                LogError(typedMessage.Error.Message);

                return new DSCoreInternalMessage<OpenPatientResponse>
                {
                    Endpoint = DSCoreEndpoint.OpenPatient,
                    Data = null,
                    Error = typedMessage.Error
                };
            }

            // Checking validity here means RequestToCliArguments, which throws on an invalid
            // request, is never reached with one from this handler.
            if (!request.IsValid())
            {

                LogError($"Invalid payload.");
                return DSCoreInternalMessage<OpenPatientResponse>.ClientError(DSCoreEndpoint.OpenPatient, "Invalid payload", 400);
            }


            LogInfo($"Received request on endpoint {DSCoreEndpoint.OpenPatient.Url()}.");


            string softwareGuid = request.SoftwareGuid;

            Software? software = SoftwareService.GetSoftwareByGuid(softwareGuid);
            // Software that exists but has no executable path or does not set
            // SupportsOpenRequestsFromPms is answered the same way as an unknown GUID.
            if (software == null || string.IsNullOrEmpty(software.ExecutablePath) || !software.SupportsOpenRequestsFromPms)
            {
                LogError($"Could not find application for given GUID.");
                return DSCoreInternalMessage<OpenPatientResponse>.ClientError(DSCoreEndpoint.OpenPatient, "Could not find application for given GUID", 400);
            }

            string toastMessage = "";
            // The id is also used later to close this toast. The default DateTime string has whole
            // seconds, so two requests for the same software within one second share an id.
            string messageId = $"{request.SoftwareGuid};{DateTime.UtcNow}";
            // ToLower makes the match case-insensitive, so "Connect" and "CONNECT" both count, as
            // does any name that merely contains the word.
            bool isConnect = software.Name.ToLower().Contains("connect");
            if (isConnect && ApplicationHelper.IsInstanceRunning(software.ExecutablePath, software.Name))
            {

                toastMessage = $"Patient {request.LastName}, {request.FirstName} could not be opened because the Connect SW was already open on this device.";

                // The final -1 argument is passed only for this error toast; the start-up toast
                // below passes null (indeterminate) and is closed by the timeout callback instead.
                SiCToastManager.Instance.Show(
                      messageId,
                      GetStringResource("String_IDS_BrideLinNotificationHeader"),
                      toastMessage,
                      -1);

                LogError($"Could not open patient. Connect SW is already running.");

                return DSCoreInternalMessage<OpenPatientResponse>.ClientError(DSCoreEndpoint.OpenPatient, "Connect SW is already running.", 400);
            }

            // The name text wins when both names are set; otherwise the patient id is used, and
            // with neither the toast is shown with an empty text.
            if (!string.IsNullOrEmpty(request.FirstName) && !string.IsNullOrEmpty(request.LastName))
            {
                toastMessage = string.Format(GetStringResource("String_IDS_BrideLinOpenPatientShowNameNotificationText"),
                    request.LastName,
                    request.FirstName,
                    software.Name, software.Version);
            }
            else if (!string.IsNullOrEmpty(request.PatientId))
            {
                toastMessage = string.Format(GetStringResource("String_IDS_BrideLinOpenPatientShowIdNotificationText"),
                    request.PatientId,
                    software.Name, software.Version);
            }

            SiCToastManager.Instance.Show(
                 messageId,
                 GetStringResource("String_IDS_BrideLinNotificationHeader"),
                 toastMessage,
                 null);

            ProcessStartInfo startInfo = new ProcessStartInfo(software.ExecutablePath, RequestToCliArguments(request))
            {
                UseShellExecute = true
            };
            using Process process = new Process
            {
                StartInfo = startInfo
            };

            DateTime startTime = DateTime.UtcNow;

            try
            {
                // Both a false return and an exception close the toast and end with an internal
                // error, so no toast stays open when the software never started.
                bool success = process.Start();
                if (!success)
                {
                    LogError($"Failed to start software with new scan.");
                    SiCToastManager.Instance.CloseToast(messageId);

                    return DSCoreInternalMessage<OpenPatientResponse>.InternalError(DSCoreEndpoint.OpenPatient, $"Could not start software");
                }
            }
            catch (Exception e)
            {
                LogError($"Failed to start software with new scan: {e.Message}");
                SiCToastManager.Instance.CloseToast(messageId);
                return DSCoreInternalMessage<OpenPatientResponse>.InternalError(DSCoreEndpoint.OpenPatient, $"Could not start software");
            }

            // This call is not awaited, so the wait runs in the background with a 2.5-second
            // interval passed to it. The callback logs a null result as a timeout and closes the
            // toast in every case.
            TimeoutHelper.AttemptCallWithTimeout(TimeSpan.FromMinutes(2), async (cancellationToken) =>
            {
                return await ApplicationHelper.WaitForInstanceToOpenAsync(software.ExecutablePath, software.Name, startTime, TimeSpan.FromSeconds(2.5), cancellationToken);
            }, (instanceOpenedInfo) =>
            {
                if (instanceOpenedInfo == null)
                {
                    LogError($"Timeout while waiting for an instance of {software.Name} to open.");
                }
                else
                {
                    if (!instanceOpenedInfo.Opened)
                    {
                        LogError($"Failed to open {software.Name}. Search the preceding logs for the error.");
                    }

                }

                SiCToastManager.Instance.CloseToast(messageId);
            });

            // Returning disposes the Process object through the using declaration, which releases
            // its handle and leaves the started program running.
            return DSCoreInternalMessage<OpenPatientResponse>.Payload(DSCoreEndpoint.OpenPatient, new OpenPatientResponse());

        }


        /// <summary>
        /// Builds the flags in a fixed order: -case_guid, -fn, -ln, -id, -bd, -dentist. Each flag
        /// is omitted when its value is null or white space, or, for the birth date, missing or not
        /// valid. For example, first name X, last name "Y Z" and id 17 give ` -fn=X -ln="Y Z"
        /// -id=17`. That result has a leading space because only -case_guid is appended without
        /// one.
        /// </summary>
        protected internal static string RequestToCliArguments(OpenPatientRequest request)
        {
            string? EscapeStringIfNecessary(string? value)
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    return null;
                }

                // Only values with white space or quotes get quoted; other characters pass through
                // unchanged.
                bool requiresEscaping = value.Any(char.IsWhiteSpace) || value.Contains('"');
                if (!requiresEscaping)
                {
                    return value;
                }

                // Doubles the backslashes that precede a quote and escapes the quote itself. So
                // a"b c becomes a\"b c, and a\"b c becomes a\\\"b c, which a Windows argument
                // parser reads back as the original backslash and quote.
                string escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
                // Trailing backslashes are doubled because the closing quote follows them: a b\
                // becomes "a b\\", which is read back as a b\.
                escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");

                return $"\"{escaped}\"";
            }

            if (!request.IsValid())
            {
                throw new InvalidOperationException($"request is invalid.");
            }

            StringBuilder stringBuilder = new StringBuilder("");

            string? caseGuid = EscapeStringIfNecessary(request.CaseGuid);
            if (!string.IsNullOrEmpty(caseGuid))
            {
                stringBuilder.Append("-case_guid=" + caseGuid);
            }

            string? firstName = EscapeStringIfNecessary(request.FirstName);
            if (!string.IsNullOrEmpty(firstName))
            {
                stringBuilder.Append(" -fn=" + firstName);
            }

            string? lastName = EscapeStringIfNecessary(request.LastName);
            if (!string.IsNullOrEmpty(lastName))
            {
                stringBuilder.Append(" -ln=" + lastName);
            }

            string? patientId = EscapeStringIfNecessary(request.PatientId);
            if (!string.IsNullOrEmpty(patientId))
            {
                stringBuilder.Append(" -id=" + patientId);
            }

            // The birth date is appended through its string form without escaping.
            if (request.DateOfBirth?.IsValid() ?? false)
            {
                stringBuilder.Append($" -bd={request.DateOfBirth}");
            }

            string? dentist = EscapeStringIfNecessary(request.Dentist);
            if (!string.IsNullOrEmpty(dentist))
            {
                stringBuilder.Append(" -dentist=" + dentist);
            }

            return stringBuilder.ToString();
        }


    }
}
