namespace SharedUtility.RegistryUtility
{
	/// <summary>
	/// One value per top-level registry hive.
	/// </summary>
	public enum RegistrySections
	{
		ClassesRoot,
		CurrentConfig,
		CurrentUser,
		DynData,
		LocalMachine,
		PerformanceData,
		Users,
	}
}
