/*
 * Runs a real child process through DSExternalProcessManager and checks that its output is relayed
 * into BranoTor's log and that stopping it ends it. The child is a shell script in a per-test temp
 * folder that prints a line made by ParentProcessLogger, prints its own process id, then sleeps.
 * The test waits for the pid line in the log, parses the pid and uses it to confirm the process is
 * gone. Dispose points logging away from the temp log file before the folder is deleted.
 */
using BranoTor.Managers;
using PlatformBridge.Logging;
using SharedUtility;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace BranoTor.Tests
{
    public class DSExternalProcessManagerTests : IDisposable
    {
        private readonly string _tempDirectory = Path.Combine(Path.GetTempPath(), "BranoTorProcess-" + Guid.NewGuid().ToString("N"));

        public DSExternalProcessManagerTests()
        {
            Directory.CreateDirectory(_tempDirectory);
        }

        public void Dispose()
        {
            Logging.InitializeWithCustomConfiguration(string.Empty);
            Directory.Delete(_tempDirectory, true);
        }

        /// <summary>
        /// The child writes a ParentProcessLogger line and a plain line, then keeps running until
        /// it is stopped.
        /// </summary>
        [Fact]
        public void StartProcess_RelaysChildLogAndStopsIt()
        {
            string logFile = Path.Combine(_tempDirectory, "branotor.log");
            Logging.InitializeWithCustomConfiguration(logFile);
            string child = CreateChild(ParentProcessLine("child started", "Child.cs", 12, "Main"));
            var manager = new DSExternalProcessManager();

            Assert.True(manager.StartProcess(child, _tempDirectory, true));
            // A second start of the same path while the first is still running is refused.
            Assert.False(manager.StartProcess(child, _tempDirectory, true));

            string log = WaitForLog(logFile, "pid ");
            // A line in ParentProcessLogger's form is logged with the child's path in brackets,
            // then file:line and method, then the message after >>>>. The plain pid line also gets
            // the >>>> prefix, which the parsing below relies on.
            Assert.Contains("[" + child + "] Child.cs:12 Main: >>>>child started", log);
            string pidLine = log.Split('\n').First(line => line.Contains(">>>>pid "));
            // 8 is the length of '>>>>pid '. For a line ending in '>>>>pid 4242', this leaves
            // '4242' after Trim.
            int pid = int.Parse(pidLine.Substring(pidLine.IndexOf(">>>>pid ") + 8).Trim());

            Assert.True(manager.StopProcess(child));
            Assert.False(manager.IsProcessRunning(child));
            // GetProcessById throws ArgumentException when no process has that id, which shows the
            // child was ended and not just dropped by the manager.
            Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
        }

        private static string ParentProcessLine(string message, string file, int line, string method)
        {
            var original = Console.Out;
            var writer = new StringWriter();
            // LogInfo writes its line to Console.Out, so capturing it gives the exact text a child
            // would print. The finally restores the console even if logging throws.
            Console.SetOut(writer);
            try
            {
                ParentProcessLogger.LogInfo(message, file, line, method);
            }
            finally
            {
                Console.SetOut(original);
            }
            return writer.ToString();
        }

        private string CreateChild(string jsonLine)
        {
            File.WriteAllText(Path.Combine(_tempDirectory, "line.json"), jsonLine);
            string script = Path.Combine(_tempDirectory, "child.sh");
            // cat reads line.json relative to the working directory passed to StartProcess. $$ is
            // the shell's own pid, and exec makes sleep take over that pid, so the logged pid is
            // the process StopProcess must end.
            File.WriteAllText(script, "#!/bin/sh\ncat line.json\necho \"pid $$\"\nexec sleep 60\n");
            Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
            return script;
        }

        private static string WaitForLog(string logFile, string expected)
        {
            // Polls up to 100 times at 100 ms, about ten seconds, then returns whatever log exists
            // so a failing assertion shows its content.
            for (int i = 0; i < 100; i++)
            {
                if (File.Exists(logFile))
                {
                    string log = File.ReadAllText(logFile);
                    if (log.Contains(expected))
                    {
                        return log;
                    }
                }
                Thread.Sleep(100);
            }
            return File.Exists(logFile) ? File.ReadAllText(logFile) : string.Empty;
        }
    }
}
