using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PlatformBridge.DSCore;
using PlatformBridge.DSCore.Models;
using PlatformBridge.Pipes;
using PlatformBridge.Pipes.Extensions;
using Xunit;

namespace PlatformBridge.Tests
{
    public class PlatformBridgeTests
    {
        [Fact]
        public async Task RequestAndReplyTravelOverTheNamedPipe()
        {
            var pipeName = "PlatformBridgeTests-" + Guid.NewGuid().ToString("N");
            var server = new NamedPipeServer(pipeName, 1, userHandlesDisconnect: true);
            server.RequestReceived += (sender, args) =>
            {
                var stream = (NamedPipeServerStream)sender;
                stream.WriteAllText("reply to " + args.Request);
                server.SignalConnectionCanBeClosed(stream);
            };
            Assert.Equal(1, server.Start());
            try
            {
                using (var client = new NamedPipeClient(pipeName))
                {
                    Assert.True(await client.ConnectAsync(TimeSpan.FromSeconds(5)));
                    Assert.True(await client.SendRequestAsync("hello"));
                    Assert.Equal("reply to hello", await client.ReceiveResponseAsync(TimeSpan.FromSeconds(5)));
                }
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public async Task TimeoutHelperReportsTimeoutAndFaultAsFailure()
        {
            var timeout = TimeSpan.FromMilliseconds(100);

            Assert.True(await TimeoutHelper.AttemptCallWithTimeoutAsync(timeout, ct => Task.CompletedTask));
            Assert.False(await TimeoutHelper.AttemptCallWithTimeoutAsync(timeout, ct => Task.Delay(Timeout.Infinite, ct)));
            Assert.False(await TimeoutHelper.AttemptCallWithTimeoutAsync(timeout, ct => throw new InvalidOperationException()));

            Assert.Equal("done", await TimeoutHelper.AttemptCallWithTimeoutAsync(timeout, ct => Task.FromResult("done")));
            Assert.Null(await TimeoutHelper.AttemptCallWithTimeoutAsync<string>(timeout, async ct => { await Task.Delay(Timeout.Infinite, ct); return "late"; }));
            Assert.Null(await TimeoutHelper.AttemptCallWithTimeoutAsync<string>(timeout, ct => throw new InvalidOperationException()));
        }

        [Fact]
        public async Task ConnectWithoutServerTimesOut()
        {
            using (var client = new NamedPipeClient("PlatformBridgeTests-" + Guid.NewGuid().ToString("N")))
            {
                Assert.False(await client.ConnectAsync(TimeSpan.FromMilliseconds(200)));
            }
        }

        [Theory]
        [InlineData(@"{""software_GUID"":""sw"",""patient_id"":""P-1""}", true)]
        [InlineData(@"{""software_GUID"":""sw"",""first_name"":""Ada"",""last_name"":""Lovelace"",""date_of_birth"":{""year"":1815,""month"":12,""day"":10}}", true)]
        [InlineData(@"{""software_GUID"":""sw"",""first_name"":""Ada"",""last_name"":""Lovelace"",""date_of_birth"":{""year"":2023,""month"":2,""day"":30}}", false)]
        [InlineData(@"{""software_GUID"":""sw"",""first_name"":""Ada"",""last_name"":""Lovelace""}", false)]
        [InlineData(@"{""software_GUID"":""sw"",""patient_id"":""P-1"",""case_GUID"":""not-a-guid""}", false)]
        [InlineData(@"{""software_GUID"":""sw"",""patient_id"":""P-1"",""case_GUID"":""0f8fad5b-d9cb-469f-a165-70867728950e""}", true)]
        [InlineData(@"{""software_GUID"":"""",""patient_id"":""P-1""}", false)]
        public void OpenPatientRequestValidation(string json, bool expected)
        {
            var request = JsonConvert.DeserializeObject<OpenPatientRequest>(json);

            Assert.Equal(expected, request.IsValid());
        }

        [Fact]
        public void InternalMessageCarriesTheEndpointByName()
        {
            var request = new OpenPatientRequest("sw", null, null, "P-1", null, null, null);
            var json = JsonConvert.SerializeObject(DSCoreInternalMessage<OpenPatientRequest>.Payload(DSCoreEndpoint.OpenPatient, request));

            Assert.Contains(@"""Endpoint"":""OpenPatient""", json);
            var parsed = JsonConvert.DeserializeObject<DSCoreInternalMessage<OpenPatientRequest>>(json);
            Assert.Equal(DSCoreEndpoint.OpenPatient, parsed.Endpoint);
            Assert.Equal("P-1", parsed.Data.PatientId);
            Assert.Null(parsed.Error);
        }
    }
}
