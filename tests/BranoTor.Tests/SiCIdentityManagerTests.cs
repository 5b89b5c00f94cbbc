/*
 * Writes an identity file with a known UUID and an outdated fingerprint, points the singleton
 * SiCIdentityManager at that folder through reflection, and reads the file back.
 * SetConfigurationPath is expected to keep the UUID, recompute the fingerprint and store it.
 * MyIdentity must then hold the same fingerprint as the file.
 */
using BranoTor.Managers;
using Newtonsoft.Json;
using System;
using System.IO;
using Xunit;

namespace BranoTor.Tests
{
    public class SiCIdentityManagerTests : IDisposable
    {
        private readonly string _configFolder = Path.Combine(Path.GetTempPath(), "BranoTorIdentity-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_configFolder))
            {
                Directory.Delete(_configFolder, true);
            }
        }

        /// <summary>
        /// A stored identity keeps its UUID while its fingerprint follows the hardware. The manager
        /// is internal and Mono cannot read BranoTor's friend list, so it is reached by reflection.
        /// </summary>
        [Fact]
        public void SetConfigurationPath_KeepsUuidAndRefreshesFingerprint()
        {
            Directory.CreateDirectory(_configFolder);
            // The manager is expected to find this exact file name in the folder it is given.
            string file = Path.Combine(_configFolder, "conf.service.BranoTor.Identity.json");
            File.WriteAllText(file, JsonConvert.SerializeObject(new Identity { FingerPrint = "old hardware", UUID = "DSMON-KEPT" }));

            Type managerType = typeof(Identity).Assembly.GetType("BranoTor.Managers.SiCIdentityManager");
            // Instance is a static property, hence the null target. It is one shared object for
            // every test that uses the manager.
            object manager = managerType.GetProperty("Instance").GetValue(null);

            Assert.True((bool)managerType.GetMethod("SetConfigurationPath").Invoke(manager, new object[] { _configFolder }));

            var stored = JsonConvert.DeserializeObject<Identity>(File.ReadAllText(file));
            Assert.Equal("DSMON-KEPT", stored.UUID);
            Assert.NotEqual("old hardware", stored.FingerPrint);
            Assert.Equal(stored.FingerPrint, ((Identity)managerType.GetProperty("MyIdentity").GetValue(manager)).FingerPrint);
        }
    }
}
