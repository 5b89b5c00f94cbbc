/*
 * Exposes a POST action that parses an open-patient request from the body, returns 400 when
 * parsing or the request's own validity check fails, and otherwise wraps it in an internal message
 * for the OpenPatient endpoint and hands it to the base class helper with 202 and a ten-second
 * span.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using BranoTorServer.Controllers;
using BranoTorServer.Models;
using System;
using PlatformBridge.DSCore;
using PlatformBridge.DSCore.Models;

namespace BranoTorServer.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class OpenPatientController : BaseController
    {
        

        /// <summary>
        /// Requests Open Patient
        /// </summary>
        [HttpPost]
        [ProducesResponseType(202)]
        [ProducesResponseType(400)]
        [ProducesResponseType(500)]
        public async Task<ActionResult<OpenPatientResponse>> OpenPatient()
        {


            var endpoint = DSCoreEndpoint.OpenPatient;

            // The type pattern is false when parsing yields null, so an unreadable body also gets
            // 400.
            if (!(await ParseRequestBody<OpenPatientRequest>() is OpenPatientRequest requestBody))
            {
                return StatusCode(400, new ErrorResponse{ Error = "Invalid payload"});
            }
            
            // Reuses the parse-failure message, so callers cannot tell the two 400 cases apart.
            if (!requestBody.IsValid())
            {
                return StatusCode(400, new ErrorResponse{ Error = "Invalid payload"});
            }
            
            var message = DSCoreInternalMessage<OpenPatientRequest>.Payload(endpoint, requestBody);
            return await LetBranoTorHandleRequest<OpenPatientRequest, OpenPatientResponse>(message, 202,
                TimeSpan.FromSeconds(10));
        }
    }
}
