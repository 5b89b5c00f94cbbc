/*
 * Checks logging and data streaming through the native libraries. One test points logging at a
 * temporary file and compares the written line with the caller's file and line, supplied through
 * CallerFilePath and CallerLineNumber. The other test uses dup, dup2 and close from libc to send
 * file descriptor 2 into a temporary file for a single call, then restores it. Both tests delete
 * their temporary files in finally.
 */
using SharedUtility.RegistryUtility.DataTypes;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Xunit;

namespace SharedUtility.Tests
{
	/// <summary>
	/// Logging and data streaming through the native libraries, here the stand-ins of stubs/native.
	/// </summary>
	public class NativeStandInTests
	{
		[DllImport("libc")]
		private static extern int dup(int fd);

		[DllImport("libc")]
		private static extern int dup2(int oldFd, int newFd);

		[DllImport("libc")]
		private static extern int close(int fd);

		/// <summary>
		/// CallerLineNumber supplies the line of the call site, so the test can learn where it
		/// calls LogInfo.
		/// </summary>
		private static int Line([CallerLineNumber] int line = 0) => line;

		private static string FilePath([CallerFilePath] string filePath = "") => filePath;

		[Fact]
		public void LogInfoWritesCallerFileLineAndMemberToTheConfiguredLog()
		{
			string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(folder);
			string logFile = Path.Combine(folder, "log.txt");
			try
			{
				Logging.InitializeWithCustomConfiguration(logFile);
				int line = Line() + 1;
				Logging.LogInfo("reached the sink", "NativeStandInTests");

				// The expected entry reads " INFO [category] file:line member: message", where the
				// member is this test method.
				Assert.Contains(
					$" INFO [NativeStandInTests] {FilePath()}:{line} {nameof(LogInfoWritesCallerFileLineAndMemberToTheConfiguredLog)}: reached the sink",
					File.ReadAllText(logFile));
			}
			finally
			{
				// Logging is pointed away from the log file before the folder holding it is
				// deleted.
				Logging.InitializeWithCustomConfiguration(null);
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void SendSoftwareHandsOverTheOperatingSystemAndTheApplications()
		{
			var softwareSet = new DataStreamingWrapper.SoftwareSet
			{
				OperatingSystem = new DataStreamingWrapper.Software("Debian", "12") { Build = "12.8" },
			};
			// This application is built by parsing a full application name, and its build appears
			// empty in the captured output.
			softwareSet.Applications.Add(DSSoftware.FromFullApplicationName("Design Suite SW 4.5.0 rc 2").ToEmSoftware());
			softwareSet.Applications.Add(new DataStreamingWrapper.Software("DS Monitor", "1.2.3.4") { Build = "77" });

			string captureFile = Path.GetTempFileName();
			bool sent;
			try
			{
				// The stand-in writes to standard error: point descriptor 2 at a file for the call.
				using (var capture = new FileStream(captureFile, FileMode.Create, FileAccess.Write))
				{
					// dup keeps a copy of the original standard error so it can be put back
					// afterwards.
					int savedStandardError = dup(2);
					// dup2 makes descriptor 2 refer to the capture file until it is restored in
					// finally.
					dup2(capture.SafeFileHandle.DangerousGetHandle().ToInt32(), 2);
					try
					{
						sent = DataStreamingWrapper.SendSoftware(softwareSet);
					}
					finally
					{
						dup2(savedStandardError, 2);
						// Closing the spare copy after restoring leaves the process with the
						// descriptors it had before.
						close(savedStandardError);
					}
				}

				// Checked only after standard error is restored and the capture stream is
				// disposed, so the file holds everything written.
				Assert.True(sent);
				// The operating system fields come first, then the application count, then each
				// application as [name version build] in the order it was added.
				Assert.Contains(
					"SendSoftwareMessage os=\"Debian\" version=\"12\" build=\"12.8\" applications=2"
					+ " [\"Design Suite\" \"4.5.0 rc 2\" \"\"] [\"DS Monitor\" \"1.2.3.4\" \"77\"]",
					File.ReadAllText(captureFile));
			}
			finally
			{
				File.Delete(captureFile);
			}
		}
	}
}
