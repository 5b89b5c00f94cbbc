/*
 * Drives POST api/openPatient through the in-process host built by WebApplicationFactory and
 * checks the exact status code and JSON body it answers. Unparsable or invalid bodies get 400. A
 * valid body is forwarded through DSCoreControllersTests.PostToBranoTor, which plays the pipe
 * peer: it supplies a canned reply and returns the request text it read. With no peer listening,
 * the same valid body ends in 500.
 */
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json;
using PlatformBridge.DSCore;
using PlatformBridge.DSCore.Models;
using Xunit;

namespace BranoTorServer.Tests
{
    /// <summary>
    /// POST api/openPatient through the real host; the pipe peer stands where BranoTor's
    /// DSCoreServerHandler stands. One collection with DSCoreControllersTests, so the pipe name is
    /// never served twice at once.
    /// </summary>
    [Collection("DSCore pipe")]
    public class OpenPatientControllerTests : IClassFixture<WebApplicationFactory<Program>>
    {
        /// <summary>
        /// Carries the four fields the forwarded request is checked for, with a date that exists,
        /// unlike the 30 February case below.
        /// </summary>
        private const string ValidBody =
            "{\"software_GUID\":\"app-1\",\"first_name\":\"Ada\",\"last_name\":\"Lovelace\",\"date_of_birth\":{\"year\":1815,\"month\":12,\"day\":10}}";

        private readonly WebApplicationFactory<Program> _factory;

        public OpenPatientControllerTests(WebApplicationFactory<Program> factory)
        {
            _factory = factory;
        }

        private async Task<(int status, string body)> Post(string body)
        {
            // Each call gets a new client, while the host behind the factory is shared by the
            // whole class through IClassFixture.
            var response = await _factory.CreateClient().PostAsync("api/openPatient",
                new StringContent(body, Encoding.UTF8, "application/json"));
            // The body is read as raw text, so assertions match the exact JSON, field order and
            // spacing included.
            return ((int)response.StatusCode, await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Three failures: text that is not JSON, JSON carrying only a first name, and a complete
        /// body whose date of birth, 30 February 2023, does not exist.
        /// </summary>
        [Theory]
        [InlineData("{not json")]
        [InlineData("{\"first_name\":\"Ada\"}")]
        [InlineData("{\"software_GUID\":\"app-1\",\"first_name\":\"Ada\",\"last_name\":\"Lovelace\",\"date_of_birth\":{\"year\":2023,\"month\":2,\"day\":30}}")]
        public async Task BodyThatDoesNotParseOrIsInvalid_Answers400(string body)
        {
            var (status, answer) = await Post(body);

            Assert.Equal(400, status);
            // Parse errors and validation errors produce one identical body, so callers cannot
            // tell them apart.
            Assert.Equal("{\"error\":\"Invalid payload\"}", answer);
        }

        [Theory]
        [InlineData("payload", 202, "{}")]
        [InlineData("client", 404, "{\"error\":\"Could not find application for given GUID\"}")]
        [InlineData("internal", 500, "{\"error\":\"Internal server error\"}")]
        public async Task ValidBody_IsHandedToBranoTor_AndItsReplyAnswered(string reply, int expectedStatus, string expectedBody)
        {
            // Maps each case label to the peer's reply: a payload becomes 202 with an empty
            // object, a client error keeps its text and 404, and an internal error becomes 500
            // with a fixed text rather than the peer's message.
            var answer = reply == "payload"
                ? DSCoreInternalMessage<OpenPatientResponse>.Payload(DSCoreEndpoint.OpenPatient, new OpenPatientResponse())
                : reply == "client"
                    ? DSCoreInternalMessage<OpenPatientResponse>.ClientError(DSCoreEndpoint.OpenPatient, "Could not find application for given GUID", 404)
                    : DSCoreInternalMessage<OpenPatientResponse>.InternalError(DSCoreEndpoint.OpenPatient, "Incoming message was invalid.");

            var (status, answerBody, request) = await DSCoreControllersTests.PostToBranoTor(_factory, "api/openPatient", ValidBody, answer);

            Assert.Equal(expectedStatus, status);
            Assert.Equal(expectedBody, answerBody);
            // The raw request is parsed back to prove the snake_case body was turned into the
            // internal message shape with the right endpoint.
            var seen = JsonConvert.DeserializeObject<DSCoreInternalMessage<OpenPatientRequest>>(request);
            Assert.Equal(DSCoreEndpoint.OpenPatient, seen.Endpoint);
            Assert.Equal("app-1", seen.Data.SoftwareGuid);
            Assert.Equal("Lovelace", seen.Data.LastName);
            // The date object year 1815, month 12, day 10 must arrive as a date whose ToString
            // gives 1815-12-10.
            Assert.Equal("1815-12-10", seen.Data.DateOfBirth.ToString());
        }

        [Fact]
        public async Task ValidBody_WithoutBranoTor_Answers500()
        {
            // The plain Post helper leaves the pipe unserved, so forwarding has to fail.
            var (status, answer) = await Post(ValidBody);

            Assert.Equal(500, status);
            Assert.Equal("{\"error\":\"Internal server error\"}", answer);
        }
    }
}
