using System;
using System.IO;
using BranoTor.BrideLin.Services;
using SharedBase;
using Xunit;

namespace BranoTor.Tests.BrideLin
{
    /// <summary>
    /// SoftwareService fixes the path of InstalledSoftware.json once, from ProgramData: point it at
    /// a temp folder for this collection, then give ProgramData back at once.
    /// </summary>
    public class ProgramDataFixture : IDisposable
    {
        public string ProgramData { get; } = Path.Combine(Path.GetTempPath(), "BrideLinTests-" + Guid.NewGuid().ToString("N"));

        public ProgramDataFixture()
        {
            string previous = Environment.GetEnvironmentVariable("ProgramData");
            Environment.SetEnvironmentVariable("ProgramData", ProgramData);
            try
            {
                Directory.CreateDirectory(CommonResources.GetConfigurationLogsPath());
                SoftwareService.GetSoftwareByGuid(string.Empty);
            }
            finally
            {
                Environment.SetEnvironmentVariable("ProgramData", previous);
            }
        }

        public void Dispose()
        {
            Directory.Delete(ProgramData, true);
        }
    }

    [CollectionDefinition("BrideLin")]
    public class BrideLinCollection : ICollectionFixture<ProgramDataFixture>
    {
    }
}
