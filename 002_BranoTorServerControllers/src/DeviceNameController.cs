using System;
using System.Threading.Tasks;
using BranoTorServer.Models;
using Microsoft.AspNetCore.Mvc;
using PlatformBridge.DSCore;
using PlatformBridge.DSCore.Models;

namespace BranoTorServer.Controllers
{
    /// <summary>
    /// Accepts a POST with the device's new name; answers 400 for an unreadable body, otherwise
    /// whatever the monitor returns.
    /// </summary>
    [ApiController]
    [Route("api/deviceName")]
    public class DeviceNameController : BaseController
    {
        /// <summary>
        /// Requests DeviceName
        /// </summary>
        [HttpPost]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(500)]
        public async Task<ActionResult<DeviceNameResponse>> DeviceName()
        {
            // A missing deviceName fails to parse.
            if (!(await ParseRequestBody<DeviceNameRequest>() is DeviceNameRequest requestBody))
            {
                return StatusCode(400, new ErrorResponse { Error = "Invalid payload" });
            }

            var message = DSCoreInternalMessage<DeviceNameRequest>.Payload(DSCoreEndpoint.DeviceName, requestBody);
            // BranoTor answers once the name is set, so 200.
            return await LetBranoTorHandleRequest<DeviceNameRequest, DeviceNameResponse>(message, 200, TimeSpan.FromSeconds(10));
        }
    }
}
