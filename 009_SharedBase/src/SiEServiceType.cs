namespace SharedBase
{
    /// <summary>
    /// The monitored services, by the number each one reports in its messages and status files.
    /// </summary>
    public enum SiEServiceType
    {
        CheckPreInstalledVersions = 1,
        CheckRunningInstances = 2,
        GPUCheck = 3,
        LowStorageCapacity = 4,
        SystemUpTime = 5,
        BrideLin = 8
    }
}
