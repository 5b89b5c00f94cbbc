using System;
using System.Threading.Tasks;
using BranoTorServer.Models;
using Microsoft.AspNetCore.Mvc;
using PlatformBridge.DSCore;
using PlatformBridge.DSCore.Models;

namespace BranoTorServer.Controllers
{
    /// <summary>
    /// Accepts a POST to download a file and open it in the software with the given GUID; answers
    /// 400 for an unreadable body, otherwise whatever the monitor returns.
    /// </summary>
    [ApiController]
    [Route("api/open")]
    public class OpenController : BaseController
    {
        /// <summary>
        /// Requests Open
        /// </summary>
        [HttpPost]
        [ProducesResponseType(202)]
        [ProducesResponseType(400)]
        [ProducesResponseType(500)]
        public async Task<ActionResult<OpenResponse>> Open()
        {
            // A missing downloadURL or softwareGUID fails to parse.
            if (!(await ParseRequestBody<OpenRequest>() is OpenRequest requestBody))
            {
                return StatusCode(400, new ErrorResponse { Error = "Invalid payload" });
            }

            var message = DSCoreInternalMessage<OpenRequest>.Payload(DSCoreEndpoint.Open, requestBody);
            // BranoTor answers before the download starts, so 202.
            return await LetBranoTorHandleRequest<OpenRequest, OpenResponse>(message, 202, TimeSpan.FromSeconds(10));
        }
    }
}
