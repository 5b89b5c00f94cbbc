/*
 * Checks how OpenPatientHandler.RequestToCliArguments turns an OpenPatientRequest read from JSON
 * into one argument string. Each field becomes a -name=value switch. Values with spaces, tabs or
 * quotes are wrapped in double quotes, with inner quotes escaped and any backslashes before a
 * quote doubled. Blank fields are left out.
 */
using BranoTor.BrideLin.Services.DSCoreEndpointHandlers;
using Newtonsoft.Json;
using PlatformBridge.DSCore.Models;
using Xunit;

namespace BranoTor.Tests.BrideLin
{
    // Derived, so that the protected RequestToCliArguments is reached without InternalsVisibleTo.
    public class OpenPatientHandlerTests : OpenPatientHandler
    {
        /// <summary>
        /// Every expected string starts with a space whenever case_guid is absent. The birth date
        /// is written without zero padding (1980-2-3), and software_GUID never appears in the
        /// output.
        /// </summary>
        [Theory]
        [InlineData("{'software_GUID':'sw','case_GUID':'0f8fad5b-d9cb-469f-a165-70867728950e','first_name':'Ann Marie','last_name':'O\"Neil','date_of_birth':{'year':1980,'month':2,'day':3},'dentist':'Dr Who'}",
            "-case_guid=0f8fad5b-d9cb-469f-a165-70867728950e -fn=\"Ann Marie\" -ln=\"O\\\"Neil\" -bd=1980-2-3 -dentist=\"Dr Who\"")]
        [InlineData("{'software_GUID':'sw','patient_id':'P 1','first_name':' ','dentist':'C:\\\\a b\\\\'}",
            " -id=\"P 1\" -dentist=\"C:\\a b\\\\\"")]
        [InlineData("{'software_GUID':'sw','patient_id':'P1','first_name':'Ann\\tMarie'}",
            " -fn=\"Ann\tMarie\" -id=P1")]
        [InlineData("{'software_GUID':'sw','patient_id':'a\\\\\"b'}",
            " -id=\"a\\\\\\\"b\"")]
        public void RequestBecomesCommandLineArguments(string json, string expected)
        {
            var request = JsonConvert.DeserializeObject<OpenPatientRequest>(json);

            Assert.Equal(expected, RequestToCliArguments(request));
        }
    }
}
