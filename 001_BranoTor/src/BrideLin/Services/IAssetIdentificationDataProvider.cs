using System;
using System.Collections.Generic;

namespace BranoTor.BrideLin.Services
{
    /// <summary>
    /// Supplies the key/value identifiers that RegisterDevice and UpdateAssetData send, and raises
    /// an event when the system reports a change.
    /// </summary>
    internal interface IAssetIdentificationDataProvider
    {
        /// <summary>
        /// Retrieves asset identification data based on current system values.
        /// </summary>
        /// <returns>Keys and values representing system identification data (ex: {"serialNumber", "XXXXX-XXXXX-XXXXX"})</returns>
        IDictionary<string, string> GetAssetIdentificationData();

        /// <summary>
        /// Event raised when assetIdentificaiton change event is triggered.
        /// </summary>
        event EventHandler<AssetIdentificationDataChangedEventArgs> OnAssetIdentificationDataChanged;

        /// <summary>
        /// Verifies if the asset identification data has changed.
        /// </summary>
        /// <param name="oldData">List of identifiers for the device</param>
        /// <param name="newData">List of identifiers for the device</param>
        /// <returns>True if olld and new data don't match.</returns>
        bool HasDataChanged(IDictionary<string, string> oldData, IDictionary<string, string> newData);

        /// <summary>
        /// Registers for event system changes.
        /// </summary>
        void RegisterForSystemEvents();

        /// <summary>
        /// Deregisters from event system changes.
        /// </summary>
        void DeregisterFromSystemEvents();
    }
}
