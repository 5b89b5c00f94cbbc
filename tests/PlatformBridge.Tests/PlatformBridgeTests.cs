/*
 * Exercises the named-pipe bridge and its helpers with xUnit. A real server and client exchange
 * requests over a pipe whose name carries a fresh GUID. ReadAllText is driven through a
 * MemoryStream subclass that blocks at a chosen byte position. The timeout helper is checked for
 * success, timeout and fault, and OpenPatientRequest validation and the internal message's JSON
 * are checked through Newtonsoft.Json. The server is stopped in a finally block, so a failed
 * assertion still releases the pipe.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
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
            // The "N" format gives 32 hex digits without hyphens, so the name changes per run and
            // no other server can answer on it.
            var pipeName = "PlatformBridgeTests-" + Guid.NewGuid().ToString("N");
            // With userHandlesDisconnect set, the handler below calls SignalConnectionCanBeClosed
            // itself once it has written the reply.
            var server = new NamedPipeServer(pipeName, 1, userHandlesDisconnect: true);
            server.RequestReceived += (sender, args) =>
            {
                // Throwing before any reply checks that a faulting subscriber does not keep the
                // connection, which the third client below depends on.
                if (args.Request == "fail")
                    throw new InvalidOperationException();
                // The sender is this connection's server stream, so the reply goes back to the
                // client that asked.
                var stream = (NamedPipeServerStream)sender;
                stream.WriteAllText("reply to " + args.Request);
                server.SignalConnectionCanBeClosed(stream);
            };
            // Start is expected to report 1, the count passed to the constructor.
            Assert.Equal(1, server.Start());
            try
            {
                // An empty request and a handler that throws must each leave the only instance free
                // for the next client.
                foreach (var request in new[] { "", "fail" })
                {
                    // Each client is disposed before the next connects, so the last client can
                    // connect only if the server has freed its single instance after both earlier
                    // requests.
                    using (var client = new NamedPipeClient(pipeName))
                    {
                        Assert.True(await client.ConnectAsync(TimeSpan.FromSeconds(5)));
                        // Only the send is checked here; no reply is awaited for these two
                        // requests.
                        Assert.True(await client.SendRequestAsync(request));
                    }
                }
                using (var client = new NamedPipeClient(pipeName))
                {
                    Assert.True(await client.ConnectAsync(TimeSpan.FromSeconds(5)));
                    Assert.True(await client.SendRequestAsync("hello"));
                    // The 5-second limit makes a missing reply fail the test instead of hanging
                    // it.
                    Assert.Equal("reply to hello", await client.ReceiveResponseAsync(TimeSpan.FromSeconds(5)));
                }
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public async Task ReadAllTextReturnsEachMessageWhole()
        {
            // A message that fills the 2048-byte buffer ends without waiting for more data.
            Task<string> reading;
            // 2047 bytes leaves one byte of a 2048-byte buffer unused; 2048 fills it exactly, the
            // case where a reader could wrongly ask for more.
            foreach (var length in new[] { 2047, 2048 })
            {
                var written = new MemoryStream();
                written.WriteAllText(new string('x', length));
                // The gate sits at the end of the written bytes, so any read beyond the framed
                // message blocks until Open is set and the 5-second race below is lost.
                var waitingPipe = new GatedStream(written.ToArray(), written.Length);
                reading = Task.Run(() => waitingPipe.ReadAllText());
                try
                {
                    // Assert.Same passes only if WhenAny returned the reading task, meaning the
                    // read finished before the delay.
                    Assert.Same(reading, await Task.WhenAny(reading, Task.Delay(TimeSpan.FromSeconds(5))));
                    Assert.Equal(new string('x', length), await reading);
                }
                finally
                {
                    // Setting Open in finally releases a read still blocked at the gate, so no
                    // background task stays stuck after a failure.
                    waitingPipe.Open.Set();
                }
            }

            // A read that waits in the middle of a character does not disturb a read of another
            // stream on another thread.
            var text = new string('a', 2047) + "\u00e9";
            // 'é' takes two bytes in UTF-8, so the text is 2049 bytes and a gate at 2048 stops the
            // reader after the first byte of that character.
            var slowPipe = new GatedStream(Encoding.UTF8.GetBytes(text), 2048);
            reading = Task.Run(() => slowPipe.ReadAllText());
            // Waiting for Reached makes sure the first reader holds half a character before the
            // second read starts.
            Assert.True(slowPipe.Reached.Wait(TimeSpan.FromSeconds(5)));
            // A whole 'é' read from a separate stream on this thread must come back unchanged
            // while the other read is parked.
            Assert.Equal("\u00e9", new MemoryStream(Encoding.UTF8.GetBytes("\u00e9")).ReadAllText());
            slowPipe.Open.Set();
            // Once released, the first read must join both bytes of 'é' into the full text.
            Assert.Equal(text, await reading);
        }

        /// <summary>
        /// Hands out its bytes up to the gate, then waits for Open before the rest, as a pipe does
        /// while its writer is busy.
        /// </summary>
        private class GatedStream : MemoryStream
        {
            /// <summary>
            /// Byte position at which a read pauses; only a read that starts exactly here waits.
            /// </summary>
            private readonly long _gate;

            public ManualResetEventSlim Reached { get; } = new ManualResetEventSlim();
            public ManualResetEventSlim Open { get; } = new ManualResetEventSlim();

            public GatedStream(byte[] bytes, long gate) : base(bytes) { _gate = gate; }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // A read starting before the gate may run past it in one call; only a call made at
                // that position is held.
                if (Position == _gate)
                {
                    Reached.Set();
                    // Open is never reset, so once set every later read at the gate passes
                    // straight through.
                    Open.Wait();
                }
                return base.Read(buffer, offset, count);
            }
        }

        [Fact]
        public async Task TimeoutHelperReportsTimeoutAndFaultAsFailure()
        {
            var timeout = TimeSpan.FromMilliseconds(100);

            // A task that completes at once gives true.
            Assert.True(await TimeoutHelper.AttemptCallWithTimeoutAsync(timeout, ct => Task.CompletedTask));
            // Task.Delay with an infinite time ends only through the token, so false here shows
            // the helper gave up after 100 ms.
            Assert.False(await TimeoutHelper.AttemptCallWithTimeoutAsync(timeout, ct => Task.Delay(Timeout.Infinite, ct)));
            // An exception thrown by the call is reported as false instead of escaping the helper.
            Assert.False(await TimeoutHelper.AttemptCallWithTimeoutAsync(timeout, ct => throw new InvalidOperationException()));

            // The generic overload returns the call's result on success and null on timeout or
            // fault.
            Assert.Equal("done", await TimeoutHelper.AttemptCallWithTimeoutAsync(timeout, ct => Task.FromResult("done")));
            Assert.Null(await TimeoutHelper.AttemptCallWithTimeoutAsync<string>(timeout, async ct => { await Task.Delay(Timeout.Infinite, ct); return "late"; }));
            Assert.Null(await TimeoutHelper.AttemptCallWithTimeoutAsync<string>(timeout, ct => throw new InvalidOperationException()));
        }

        [Fact]
        public async Task ConnectWithoutServerTimesOut()
        {
            using (var client = new NamedPipeClient("PlatformBridgeTests-" + Guid.NewGuid().ToString("N")))
            {
                // No server listens on the fresh name, so connecting must give up and return false
                // after 200 ms.
                Assert.False(await client.ConnectAsync(TimeSpan.FromMilliseconds(200)));
            }
        }

        /// <summary>
        /// Valid cases carry a patient id or a name with a real birth date; 30 February, a missing
        /// birth date, a malformed case GUID and an empty software GUID each make the request
        /// invalid.
        /// </summary>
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
            // The snake_case keys in the JSON are mapped to the model by its JSON property names.
            var request = JsonConvert.DeserializeObject<OpenPatientRequest>(json);

            Assert.Equal(expected, request.IsValid());
        }

        [Fact]
        public void InternalMessageCarriesTheEndpointByName()
        {
            var request = new OpenPatientRequest("sw", null, null, "P-1", null, null, null);
            var json = JsonConvert.SerializeObject(DSCoreInternalMessage<OpenPatientRequest>.Payload(DSCoreEndpoint.OpenPatient, request));

            // The endpoint is expected as its name, not its numeric value.
            Assert.Contains(@"""Endpoint"":""OpenPatient""", json);
            var parsed = JsonConvert.DeserializeObject<DSCoreInternalMessage<OpenPatientRequest>>(json);
            Assert.Equal(DSCoreEndpoint.OpenPatient, parsed.Endpoint);
            Assert.Equal("P-1", parsed.Data.PatientId);
            // A message built through Payload is expected to carry no error.
            Assert.Null(parsed.Error);
        }
    }
}
