/*
 * Defines the empty request and response models for the logout call.
 */
using Newtonsoft.Json;

namespace PlatformBridge.DSCore.Models
{
    public class LogoutRequest { }

    public class LogoutResponse { }
}
