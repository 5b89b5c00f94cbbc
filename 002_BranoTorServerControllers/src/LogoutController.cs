using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using PlatformBridge.DSCore;
using PlatformBridge.DSCore.Models;

namespace BranoTorServer.Controllers
{
    /// <summary>
    /// Accepts a POST that the user was logged out; the request carries no body.
    /// </summary>
    [ApiController]
    [Route("api/logout")]
    public class LogoutController : BaseController
    {
        /// <summary>
        /// Requests Logout
        /// </summary>
        [HttpPost]
        [ProducesResponseType(202)]
        [ProducesResponseType(500)]
        public async Task<ActionResult<LogoutResponse>> Logout()
        {
            var message = DSCoreInternalMessage<LogoutRequest>.Payload(DSCoreEndpoint.Logout, new LogoutRequest());
            // BranoTor answers before the account refresh is done, so 202.
            return await LetBranoTorHandleRequest<LogoutRequest, LogoutResponse>(message, 202, TimeSpan.FromSeconds(10));
        }
    }
}
