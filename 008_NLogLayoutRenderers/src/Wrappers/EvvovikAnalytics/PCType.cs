/*
 * Reads the machine's product name, version and identifying number by running wmic with "csproduct
 * list /format" and parsing the key=value lines it prints. A property whose key never appears in
 * the output stays null.
 */
using System.Diagnostics;

namespace NLog.LayoutRenderers.Wrappers.EvvovikAnalytics
{
    public sealed class PCType
    {
        public string Name { get; private set; }
        public string Version { get; private set; }
        public string IdentifyingNumber { get; private set; }

        public PCType()
        {
            using Process p = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "wmic",
                    Arguments = "csproduct list /format",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                }
            };
            p.Start();
            using var output = p.StandardOutput;

            string line;
            // All output is read before WaitForExit, so the child process cannot block on a full
            // output pipe while this code waits for it.
            while ((line = output.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                // Splits on every '=', so a value that contains '=' keeps only the part before it,
                // and a matching key with no '=' throws IndexOutOfRangeException.
                var keyvalue = line.Split('=');

                if (keyvalue[0] == "Name")
                    Name = keyvalue[1];

                if (keyvalue[0] == "Version")
                    Version = keyvalue[1];

                if (keyvalue[0] == "IdentifyingNumber")
                    IdentifyingNumber = keyvalue[1];
            }
            p.WaitForExit();
        }
    }
}
