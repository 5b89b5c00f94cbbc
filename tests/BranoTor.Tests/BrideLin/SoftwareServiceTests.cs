/*
 * Derives from SoftwareService to reach its protected product rules, and uses its stored software
 * list, which ProgramDataFixture points at a temp folder. Each rule decides from the product name
 * and version in an application string. BLC support needs inLab CAM 22.2 or later. PMS open
 * requests need CEREC or Connect at a per-product minimum. The file format is chosen by product.
 */
using System;
using System.Collections.Generic;
using BranoTor.BrideLin.DataTypes;
using BranoTor.BrideLin.Services;
using Newtonsoft.Json;
using Xunit;

namespace BranoTor.Tests.BrideLin
{
    // Derived, so that the protected rules are reached without InternalsVisibleTo: Mono cannot read
    // BranoTor's friend list, because its assembly attributes name PresentationFramework.
    [Collection("BrideLin")]
    public class SoftwareServiceTests : SoftwareService
    {
        /// <summary>
        /// A version with only a major number, or one that is not numeric, counts as unsupported.
        /// Text after the numbers, such as SP1, does not stop 23.0 from passing.
        /// </summary>
        [Theory]
        [InlineData("inLab CAM SW 22.2.1", true)]
        [InlineData("inLab CAM SW 22.1.5", false)]
        [InlineData("inLab CAM SW 23.0 SP1", true)]
        [InlineData("inLab CAM SW 21.9", false)]
        [InlineData("inLab CAM SW 22", false)]
        [InlineData("inLab CAM SW x.2", false)]
        [InlineData("CEREC SW 5.3", false)]
        public void BlcFilesNeedInLabCam22Point2OrLater(string application, bool expected)
        {
            Assert.Equal(expected, SupportsBlcFiles(application));
        }

        /// <summary>
        /// Connect passes at 5.2.6 where CEREC fails, so the two products have separate minimums. A
        /// bare product name without a version fails.
        /// </summary>
        [Theory]
        [InlineData("CEREC SW 5.2.7", true)]
        [InlineData("CEREC SW 5.2.6", false)]
        [InlineData("Connect SW 5.2.6", true)]
        [InlineData("inLab SW 23.0.0", false)]
        [InlineData("CEREC", false)]
        public void PmsOpenRequestsNeedCerecOrConnectAtTheirMinimumOrLater(string application, bool expected)
        {
            Assert.Equal(expected, SupportsOpenRequestsFromPms(application));
        }

        /// <summary>
        /// inLab CAM gets blc where plain inLab of the same version gets dxd. Connect gets an empty
        /// sequence rather than null.
        /// </summary>
        [Theory]
        [InlineData("CEREC SW 5.2.8", "dxd")]
        [InlineData("inLab CAM SW 22.2.1", "blc")]
        [InlineData("inLab SW 22.2.1", "dxd")]
        [InlineData("Connect SW 5.2.8", null)]
        public void FileFormatsFollowTheProduct(string application, string expected)
        {
            Assert.Equal(expected == null ? new string[0] : new[] { expected }, GetFileFormatsForApplication(application));
        }

        [Fact]
        public void StoredSoftwareIsFoundByGuidWithItsPathWhileTheSentListHasNone()
        {
            var cerec = new Software { Name = "CEREC", Version = "5.3.0", FileFormats = new List<string> { "dxd" }, SupportsOpenRequestsFromPms = true, ExecutablePath = @"C:\CEREC\Bin\CERECWin10.exe", Guid = Guid.NewGuid().ToString() };
            var list = new List<Software> { cerec };
            // StoreSoftwareData writes the list under the fixture's ProgramData folder, so the
            // GUID lookups below read back what this test stored.
            Assert.True(SoftwareService.StoreSoftwareData(list));

            var payload = new SoftwarePayload { InstalledSoftware = list };
            payload.RemoveExecutablePaths();
            // The payload is what gets sent, and no executable name may reach its JSON.
            Assert.DoesNotContain("CERECWin10", JsonConvert.SerializeObject(payload));

            Software found = SoftwareService.GetSoftwareByGuid(cerec.Guid);
            Assert.Equal(cerec.ExecutablePath, found.ExecutablePath);
            Assert.Equal("CEREC", found.Name);
            // A GUID that was never stored gives null rather than an exception.
            Assert.Null(SoftwareService.GetSoftwareByGuid(Guid.NewGuid().ToString()));
        }
    }
}
