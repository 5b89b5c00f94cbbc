/*
 * Starts BranoTor's DSCore pipe handler and acts as a client on DSCoreConstants.DSCorePipeName. It
 * checks that unreadable requests get an empty answer and that the handler still serves a later
 * well-formed request. SendAsync opens a new client for each request and allows five seconds each
 * for connecting and for the response. The handler must be started first and is stopped in the
 * finally. Being in the BrideLin collection, the class shares ProgramDataFixture and does not run
 * in parallel with the other tests there.
 */
using System;
using System.Threading.Tasks;
using BranoTor.BrideLin.Services;
using Newtonsoft.Json;
using PlatformBridge.DSCore;
using PlatformBridge.Pipes;
using Xunit;

namespace BranoTor.Tests.BrideLin
{
    [Collection("BrideLin")]
    public class DSCoreServerHandlerTests
    {
        private static async Task<string> SendAsync(string request)
        {
            using (var client = new NamedPipeClient(DSCoreConstants.DSCorePipeName))
            {
                // A false from ConnectAsync or SendRequestAsync fails the test here, instead of
                // showing up later as a receive timeout.
                Assert.True(await client.ConnectAsync(TimeSpan.FromSeconds(5)));
                Assert.True(await client.SendRequestAsync(request));
                return await client.ReceiveResponseAsync(TimeSpan.FromSeconds(5));
            }
        }

        [Fact]
        public async Task BadRequestsAreAnsweredAndThePipeKeepsServing()
        {
            // The handler is internal and Mono cannot read BranoTor's friend list (see
            // SoftwareServiceTests), so it is reached by reflection.
            Type handlerType = typeof(SoftwareService).Assembly.GetType("BranoTor.BrideLin.Services.DSCoreServerHandler");
            // The true argument lets Activator use a non-public constructor.
            object handler = Activator.CreateInstance(handlerType, true);
            Assert.True((bool)handlerType.GetMethod("Start").Invoke(handler, null));
            try
            {
                // More unreadable requests than the pipe has instances: each must free its instance.
                for (int i = 0; i < 4; i++)
                {
                    // An empty or null answer is the expected reply to text that is not a DSCore
                    // message.
                    Assert.True(string.IsNullOrEmpty(await SendAsync("not a message " + i)));
                }

                // Getting this answer at all shows the pipe survived the four bad requests. The
                // softwareGUID 'unknown' is expected to be rejected as a client error with status
                // 400, and the reply still names the Open endpoint.
                string answer = await SendAsync("{'Endpoint':'Open','Data':{'downloadURL':'http://127.0.0.1/a.dxd','softwareGUID':'unknown'}}");

                var response = JsonConvert.DeserializeObject<DSCoreInternalMessage<object>>(answer);
                Assert.Equal(DSCoreEndpoint.Open, response.Endpoint);
                Assert.True(response.Error.IsClientError);
                Assert.Equal(400, response.Error.StatusCode);
            }
            finally
            {
                // Stop runs even when an assertion fails, so the handler does not go on serving
                // the pipe after the test.
                handlerType.GetMethod("Stop").Invoke(handler, null);
            }
        }
    }
}
