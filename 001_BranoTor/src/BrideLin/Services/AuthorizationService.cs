using System;
using System.Net.Http.Headers;
using System.Text;


using SharedUtility;


namespace BranoTor.BrideLin.Services
{
    /// <summary>
    /// Provides authorization headers; wraps the authorization logic.
    /// </summary>
    public class AuthorizationService
    {
        /// <summary>
        /// Creates a Basic authentication header using the provided username and password.
        /// </summary>
        /// <param name="username">User of whom to make header.</param>
        /// <param name="password">User's password.</param>
        public static AuthenticationHeaderValue MakeBasicAuthHeader(string username, string password)
        {
            // Null or empty credentials yield no header at all rather than an empty one.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password)) { return null; }
            string headerContent = CreateBasicAuthHeaderContent(username, password);
            if (headerContent == null) { return null; }
            return new AuthenticationHeaderValue("Basic", headerContent);
        }

        public static string CreateBasicAuthHeaderContent(string username, string password)
        {
            // A colon in the username would make the user/password split ambiguous for the
            // receiver.
            string userPass = username + ":" + password;
            byte[] userPassBytes;
            try
            {
                userPassBytes = Encoding.UTF8.GetBytes(userPass);
            }
            catch (Exception e)
            {
                Logging.LogError(e.Message);
                return null;
            }
            // Example: "a:b" becomes UTF-8 bytes 61 3A 62, which encode to "YTpi".
            return Convert.ToBase64String(userPassBytes);
        }
    }
}
