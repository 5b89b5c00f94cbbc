/*
 * Parses pipe-separated product names into DSSoftware entries, runs FindConflicts and renders each
 * conflict as the legitimate version, a colon, then the conflicting ones. Only the newest final
 * release counts. Betas or RCs with its major and minor version and a patch at or below it
 * conflict. Newer pre-releases, older minor versions and installs with no final release give no
 * conflict.
 */
using System.Linq;
using SharedUtility.RegistryUtility.DataTypes;
using Xunit;

namespace CheckPreInstalledVersionsService.Tests
{
    public class ConflictDetectorTests
    {
        [Theory]
        [InlineData("CEREC SW 5.2.1|CEREC SW 5.2.0 Beta", "CEREC 5.2.1 : CEREC 5.2.0 Beta")]
        [InlineData("CEREC SW 5.2.1|CEREC SW 5.2.1 RC", "CEREC 5.2.1 : CEREC 5.2.1 RC")]
        [InlineData("CEREC SW 5.2.1|CEREC SW 5.2.4|CEREC SW 5.2.2 RC", "CEREC 5.2.4 : CEREC 5.2.2 RC")]
        [InlineData("CEREC SW 5.2.1|CEREC SW 5.2.3 Beta", "")]
        [InlineData("CEREC SW 5.2.1|CEREC SW 5.1.0 RC|CEREC SW 4.2.0 Beta", "")]
        [InlineData("CEREC SW 5.2.0 Beta|CEREC SW 5.2.1 RC", "")]
        public void FindConflicts_FlagsOlderPreReleasesOfTheNewestFinal(string installed, string expected)
        {
            var applications = installed.Split('|').Select(DSSoftware.FromFullApplicationName).ToList();

            var conflicts = ConflictDetector.FindConflicts(applications).ToList();

            // Conflicts are joined with "; ", so an empty expected string means none were found.
            Assert.Equal(expected, string.Join("; ", conflicts.Select(c =>
                $"{c.LegitimateVersion} : {string.Join(", ", c.ConflictingVersions)}")));
            foreach (var conflict in conflicts)
            {
                // IsLegitimateVersion must agree with the result: the final wins and every listed
                // pre-release loses.
                Assert.True(ConflictDetector.IsLegitimateVersion(conflict.LegitimateVersion, conflicts));
                Assert.All(conflict.ConflictingVersions, v => Assert.False(ConflictDetector.IsLegitimateVersion(v, conflicts)));
            }
        }
    }
}
