/*
 * Drives BranoTorServer's DSCore endpoints through WebApplicationFactory<Program>, an in-memory
 * host, with a one-instance named pipe server on DSCoreConstants.DSCorePipeName playing BranoTor.
 * PostToBranoTor records the message the host forwards over the pipe, answers with a canned
 * DSCoreInternalMessage, and returns the HTTP status, the body and the recorded message. Each test
 * can therefore check both what the HTTP client got and what crossed the pipe. The class is in the
 * DSCore pipe collection, so tests that open the same pipe name do not run at once.
 */
using System;
using System.IO.Pipes;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json;
using PlatformBridge.DSCore;
using PlatformBridge.DSCore.Models;
using PlatformBridge.Pipes;
using PlatformBridge.Pipes.Extensions;
using Xunit;

namespace BranoTorServer.Tests
{
    /// <summary>
    /// POST api/open, api/deviceName and api/logout through the real host, with a pipe peer where
    /// BranoTor's DSCoreServerHandler stands.
    /// </summary>
    [Collection("DSCore pipe")]
    public class DSCoreControllersTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private readonly WebApplicationFactory<Program> _factory;

        public DSCoreControllersTests(WebApplicationFactory<Program> factory)
        {
            _factory = factory;
        }

        /// <summary>
        /// Posts the body while a peer answers with the given reply; returns the status, the
        /// answer and the message that reached the pipe.
        /// </summary>
        internal static async Task<(int status, string body, string request)> PostToBranoTor(
            WebApplicationFactory<Program> factory, string path, string body, object reply)
        {
            string request = null;
            var server = new NamedPipeServer(DSCoreConstants.DSCorePipeName, 1, true);
            // For each request, the handler keeps the raw text, writes the reply back as JSON on
            // the same stream, and only then signals that the connection may close, so the host
            // reads the answer first.
            server.RequestReceived += (sender, args) =>
            {
                var stream = (NamedPipeServerStream)sender;
                request = args.Request;
                stream.WriteAllText(JsonConvert.SerializeObject(reply));
                server.SignalConnectionCanBeClosed(stream);
            };
            // Start is asserted to equal the single instance requested, so the test stops here if
            // the pipe could not be served.
            Assert.Equal(1, server.Start());
            try
            {
                var response = await factory.CreateClient().PostAsync(path,
                    body == null ? null : new StringContent(body, Encoding.UTF8, "application/json"));
                return ((int)response.StatusCode, await response.Content.ReadAsStringAsync(), request);
            }
            finally
            {
                // Stopping in the finally frees the pipe for the next test even when the post
                // throws.
                server.Stop();
            }
        }

        [Fact]
        public async Task Open_IsHandedToBranoTor_AndAnswers202WithTheModelsNames()
        {
            // The pipe answer is in the Open shape. The host must turn it into HTTP 202 and return
            // only the OpenResponse fields under camel-case names, with softwareGUID keeping its
            // capitals.
            var reply = DSCoreInternalMessage<OpenResponse>.Payload(DSCoreEndpoint.Open,
                new OpenResponse { State = true, SoftwareGuid = "app-1", FileName = "scan" });

            var (status, body, request) = await PostToBranoTor(_factory, "api/open",
                "{\"downloadURL\":\"http://localhost/scan\",\"softwareGUID\":\"app-1\",\"extension\":\".stl\"}", reply);

            Assert.Equal(202, status);
            Assert.Equal("{\"state\":true,\"softwareGUID\":\"app-1\",\"fileName\":\"scan\"}", body);
            // The pipe carries a DSCoreInternalMessage wrapping the HTTP body as an OpenRequest,
            // so downloadURL and extension arrive as DownloadUrl and Extension.
            var seen = JsonConvert.DeserializeObject<DSCoreInternalMessage<OpenRequest>>(request);
            Assert.Equal(DSCoreEndpoint.Open, seen.Endpoint);
            Assert.Equal("http://localhost/scan", seen.Data.DownloadUrl);
            Assert.Equal(".stl", seen.Data.Extension);
        }

        [Fact]
        public async Task DeviceName_IsHandedToBranoTor_AndAnswers200()
        {
            var reply = DSCoreInternalMessage<DeviceNameResponse>.Payload(DSCoreEndpoint.DeviceName, new DeviceNameResponse());

            var (status, body, request) = await PostToBranoTor(_factory, "api/deviceName", "{\"deviceName\":\"Lab 2\"}", reply);

            // DeviceName answers 200, where Open and Logout answer 202, and its empty response
            // serializes to {}.
            Assert.Equal(200, status);
            Assert.Equal("{}", body);
            var seen = JsonConvert.DeserializeObject<DSCoreInternalMessage<DeviceNameRequest>>(request);
            Assert.Equal(DSCoreEndpoint.DeviceName, seen.Endpoint);
            Assert.Equal("Lab 2", seen.Data.DeviceName);
        }

        [Fact]
        public async Task Logout_WithoutBody_IsHandedToBranoTor_AndAnswers202()
        {
            var reply = DSCoreInternalMessage<LogoutResponse>.Payload(DSCoreEndpoint.Logout, new LogoutResponse());

            var (status, _, request) = await PostToBranoTor(_factory, "api/logout", null, reply);

            Assert.Equal(202, status);
            Assert.Equal(DSCoreEndpoint.Logout,
                JsonConvert.DeserializeObject<DSCoreInternalMessage<LogoutRequest>>(request).Endpoint);
        }

        [Theory]
        [InlineData("api/open", "{\"softwareGUID\":\"app-1\"}")]
        [InlineData("api/deviceName", "{}")]
        public async Task BodyMissingARequiredField_Answers400_WithoutReachingBranoTor(string path, string body)
        {
            // The reply is null because nothing should reach the pipe, and a request that is still
            // null afterwards proves that. Both rows lack the field their endpoint requires and
            // must get the fixed 400 error body.
            var (status, answer, request) = await PostToBranoTor(_factory, path, body, null);

            Assert.Equal(400, status);
            Assert.Equal("{\"error\":\"Invalid payload\"}", answer);
            Assert.Null(request);
        }
    }
}
