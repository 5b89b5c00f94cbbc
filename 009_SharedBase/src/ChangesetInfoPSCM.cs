using System.Reflection;

namespace SharedBase
{
    /// <summary>
    /// Version information stamped on the shared base assembly by the build; the revision part of
    /// the version is the changeset it was built from.
    /// </summary>
    public static class ChangesetInfoPSCM
    {
        private static System.Version Version => typeof(ChangesetInfoPSCM).Assembly.GetName().Version;

        /// <summary>
        /// Returns the product version as "major.minor.build.revision".
        /// </summary>
        public static string GetAssemblyVersion()
        {
            return Version.ToString();
        }

        /// <summary>
        /// Returns the changeset number of the build.
        /// </summary>
        public static int GetChangeset()
        {
            return Version.Revision;
        }
    }
}
