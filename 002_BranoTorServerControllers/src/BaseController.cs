using System;
using System.IO;
using System.Threading.Tasks;
using BranoTorServer.Models;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using PlatformBridge.DSCore;
using PlatformBridge.Pipes;

namespace BranoTorServer.Controllers
{
    /// <summary>
    /// Common part of the controllers: reads the request body and hands the request to BranoTor
    /// over the DSCore pipe.
    /// </summary>
    public abstract class BaseController : ControllerBase
    {
        /// <summary>
        /// Deserializes the request body; null on any error.
        /// </summary>
        protected async Task<T> ParseRequestBody<T>() where T : class
        {
            try
            {
                using (var reader = new StreamReader(Request.Body))
                {
                    return JsonConvert.DeserializeObject<T>(await reader.ReadToEndAsync());
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Sends the message to BranoTor and answers with its reply, all within the timeout. A
        /// client error keeps its status code; any other error, no pipe or a timeout gives 500;
        /// success gives successStatus with the reply's data.
        /// </summary>
        protected async Task<ActionResult<TResp>> LetBranoTorHandleRequest<TReq, TResp>(DSCoreInternalMessage<TReq> message,
            int successStatus, TimeSpan timeout) where TReq : class where TResp : class
        {
            var deadline = DateTime.UtcNow + timeout;
            DSCoreInternalMessage<TResp> response = null;
            try
            {
                using (var client = new NamedPipeClient(DSCoreConstants.DSCorePipeName))
                {
                    if (await client.ConnectAsync(deadline - DateTime.UtcNow)
                        && await client.SendRequestAsync(JsonConvert.SerializeObject(message), deadline - DateTime.UtcNow))
                    {
                        var reply = await client.ReceiveResponseAsync(deadline - DateTime.UtcNow);
                        response = JsonConvert.DeserializeObject<DSCoreInternalMessage<TResp>>(reply);
                    }
                }
            }
            catch (Exception)
            {
                response = null;
            }

            if (response?.Error?.IsClientError == true && response.Error.StatusCode is int statusCode)
            {
                return StatusCode(statusCode, new ErrorResponse { Error = response.Error.Message });
            }
            if (response is null || response.Error != null)
            {
                return StatusCode(500, new ErrorResponse { Error = "Internal server error" });
            }
            return StatusCode(successStatus, response.Data);
        }
    }
}
