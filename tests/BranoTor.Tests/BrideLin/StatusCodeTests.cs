/*
 * Checks how StatusCodeExtensions sorts integer codes into HTTP ranges, and that
 * EnsureSuccessStatusCode throws UnsuccessfulStatusCodeException for every code in the table that
 * is not successful. It also checks that only a body shaped like an error reads as an
 * ErrorPayload.
 */
using BranoTor.BrideLin.DataTypes;
using BranoTor.BrideLin.Exceptions;
using Newtonsoft.Json;
using Xunit;

namespace BranoTor.Tests.BrideLin
{
    public class StatusCodeTests
    {
        /// <summary>
        /// 401 and 403 are neither success nor server error, so client errors fall in the plain
        /// failure case. 0 is the only invalid code in the table.
        /// </summary>
        [Theory]
        [InlineData(200, true, false, false)]
        [InlineData(204, true, false, false)]
        [InlineData(401, false, false, false)]
        [InlineData(403, false, false, false)]
        [InlineData(500, false, true, false)]
        [InlineData(503, false, true, false)]
        [InlineData(0, false, false, true)]
        public void StatusCodesFollowTheHttpRanges(int code, bool successful, bool serverError, bool invalid)
        {
            StatusCode statusCode = StatusCodeExtensions.FromInt(code);

            Assert.Equal(successful, statusCode.IsSuccessful());
            Assert.Equal(serverError, statusCode.IsServerError());
            Assert.Equal(invalid, statusCode.IsInvalid());
            if (successful)
            {
                statusCode.EnsureSuccessStatusCode();
            }
            else
            {
                Assert.Throws<UnsuccessfulStatusCodeException>(() => statusCode.EnsureSuccessStatusCode());
            }
        }

        [Fact]
        public void DefaultIsAValidFailureThatIsNotRetriedAsServerError()
        {
            // Default must be a failure that is still valid and is not classed as a server error.
            Assert.False(StatusCodeExtensions.Default.IsInvalid());
            Assert.False(StatusCodeExtensions.Default.IsSuccessful());
            Assert.False(StatusCodeExtensions.Default.IsServerError());
        }

        // BrideLinClient.Login reads the export folder from the raw body only when the body did
        // not parse as an ErrorPayload.
        [Theory]
        [InlineData("{'ExportFolder':'C:\\\\Export'}", false)]
        [InlineData("{}", false)]
        [InlineData("{'message':'Oh no','code':1}", true)]
        public void OnlyAnErrorBodyParsesAsErrorPayload(string body, bool isError)
        {
            ErrorPayload payload = null;
            try
            {
                // A body without the error fields either deserializes to null or throws a
                // JsonException. Both end as null here, so the export folder body and the empty
                // object both count as no error.
                payload = JsonConvert.DeserializeObject<ErrorPayload>(body);
            }
            catch (JsonException)
            {
            }

            Assert.Equal(isError, payload != null);
        }
    }
}
