/*
 * Names the Windows WM_DEVICECHANGE event codes carried in the message's wParam, so handlers can
 * compare against them.
 */
namespace BranoTor
{
    /// <summary>
    /// Represents device change events.
    /// </summary>
    public enum WmDeviceChangeEvents
    {
        DbtDevnodesChanged = 0x0007,
        DbtQueryChangeConfig = 0x0017,
        DbtConfigChanged = 0x0018,
        DbtConfigChangeCancelled = 0x0019,
        /// <summary>
        /// These device-level events carry a DEV_BROADCAST_HDR pointer in lParam.
        /// </summary>
        DbtDeviceArrival = 0x8000,
        DbtDeviceQueryRemove = 0x8001,
        DbtDeviceRemoveFailed = 0x8002,
        DbtDeviceRemovePending = 0x8003,
        DbtDeviceRemoveComplete = 0x8004,
        DbtDeviceTypeSpecific = 0x8005,
        DbtCustomEvent = 0x8006,
        DbtUserDefined = 0xFFFF
    }
}
