using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Timers;
using System.Xaml;
using BranoTor.BrideLin.DataTypes;
using Newtonsoft.Json;

namespace BranoTor.BrideLin.Services
{
    /// <summary>
    /// Every call returns a ServerResponse wrapper, so callers check its status rather than
    /// catching HTTP errors.
    /// </summary>
    public interface IBrideLinClient
    {
        /// <summary>
        /// Get the configuration from the server
        /// </summary>
        /// <returns>The configuration</returns>
        Task<ServerResponse<ConfigurationPayload>> GetConfiguration();

        /// <summary>
        /// Get the account information from the server
        /// </summary>
        /// <returns>The account information</returns>
        Task<ServerResponse<AccountPayload>> GetAccount();

        /// <summary>
        /// Login to Server with given credentials.
        /// </summary>
        /// <param name="username">Username for login</param>
        /// <param name="password">Password for login</param>
        /// <returns>The server response of the login</returns>
        Task<ServerResponse<ErrorPayload>> Login(string username, string password, string region);

        /// <summary>
        /// Registers asset under the currently logged in user.
        /// </summary>
        /// <param name="deviceName">Device name (ex: DESKTOP-0000000)</param>
        /// <param name="deviceIdentifiers">List of identifiers for the device</param>
        Task<ServerResponse<EmptyPayload>> RegisterDevice(string deviceName, IDictionary<string, string> deviceIdentifiers);

        /// <summary>
        /// Logs out the current user.
        /// </summary>
        /// <returns>The server response of the logout</returns>
        Task<ServerResponse<EmptyPayload>> Logout();

        /// <summary>
        /// Updates the device name of the registered device of the currently logged in user.
        /// Make sure the device is registered.
        /// </summary>
        /// <param name="newDeviceName">Device name (ex: DESKTOP-0000000)</param>
        /// <returns>The server response of the update</returns>
        Task<ServerResponse<EmptyPayload>> UpdateDeviceName(string newDeviceName);

        /// <summary>
        /// Updates the device identifiers of the registered device of the currently logged in user.
        /// Make sure the device is registered.
        /// </summary>
        /// <param name="assetData">Changed asset data of the device.</param>
        /// <returns>The server response of the update</returns>
        Task<ServerResponse<EmptyPayload>> UpdateAssetData(IDictionary<string, string> assetData);

        /// <summary>
        /// Task to transmit the list of installed software for the logged-in user.
        /// </summary>
        /// <param name="installedSoftware">The list of installed software.</param>
        Task<ServerResponse<EmptyPayload>> SendSoftwareList(IList<Software> installedSoftware);

        /// <summary>
        /// Reports whether a launched software process ended successfully, identified by its
        /// software GUID and file name.
        /// </summary>
        Task<ServerResponse<EmptyPayload>> SignalOpenProcessEnded(bool success, string softwareGuid, string fileName);
    }
}
