/*
 * Holds one detected conflict: the installed version taken as legitimate and the versions
 * conflicting with it, both set once in the constructor and read-only.
 */
using SharedUtility.RegistryUtility.DataTypes;
using System.Collections.Generic;


namespace CheckPreInstalledVersionsService
{
    public class Conflict
    {
        public DSSoftware LegitimateVersion { get; }
        public IEnumerable<DSSoftware> ConflictingVersions { get; }

        public Conflict(DSSoftware legitimateVersion, IEnumerable<DSSoftware> conflictingVersions)
        {
            LegitimateVersion = legitimateVersion;
            ConflictingVersions = conflictingVersions;
        }
    }
}
