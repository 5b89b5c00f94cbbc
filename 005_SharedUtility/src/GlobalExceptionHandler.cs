/*
 * Catches unhandled exceptions process-wide, logs them and writes a Windows minidump through
 * dbghelp. Start hooks the AppDomain event, plus the WPF dispatcher event when a WPF application
 * exists. Both handlers funnel into HandleUnhandledException, which logs, calls Dump and kills the
 * process when the exception is terminating. Dump first trims old dump folders under the common
 * dump root. It then creates a new folder named from the process file name and a millisecond
 * timestamp, and writes a .dmp file of the same name inside.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SharedBase;
using Environment = System.Environment;
using Path = System.IO.Path;

namespace SharedUtility
{
    /// <summary>
    /// Find more info from here - https://habr.com/en/post/156836/
    /// </summary>
    public class GlobalExceptionHandler
    {
        #region WER Stuff

        /// <summary>
        /// Used both to build dump folder names and to parse them back in PurgeMiniDumpsDir, so the
        /// two must stay in step with the regex there. Milliseconds give two dumps within the same
        /// second distinct folders.
        /// </summary>
        private static readonly string MiniDumpDateTimeFormat = "yyyy-MM-dd_HH-mm-ss-fff";
        /// <summary>
        /// Purge threshold: once the dump root holds this many folders or more, the oldest one is
        /// removed before a new dump is written.
        /// </summary>
        private static readonly int MaxNumMiniDumps = 10;

        #region Types

        public static class Types
        {
            /// <summary>
            /// Flag values passed to MiniDumpWriteDump as its dump type. WriteMiniDump uses Normal,
            /// which requests the smallest standard dump.
            /// </summary>
            [Flags]
            public enum MiniDumpOptions : uint
            {
                Normal = 0x00000000,
                WithDataSegs = 0x00000001,
                WithFullMemory = 0x00000002,
                WithHandleData = 0x00000004,
                FilterMemory = 0x00000008,
                ScanMemory = 0x00000010,
                WithUnloadedModules = 0x00000020,
                WithIndirectlyReferencedMemory = 0x00000040,
                FilterModulePaths = 0x00000080,
                WithProcessThreadData = 0x00000100,
                WithPrivateReadWriteMemory = 0x00000200,
                WithoutOptionalData = 0x00000400,
                WithFullMemoryInfo = 0x00000800,
                WithThreadInfo = 0x00001000,
                WithCodeSegs = 0x00002000,
                WithoutAuxiliaryState = 0x00004000,
                WithFullAuxiliaryState = 0x00008000,
                WithPrivateWriteCopyMemory = 0x00010000,
                IgnoreInaccessibleMemory = 0x00020000,
                ValidTypeFlags = 0x0003ffff
            }

            /// <summary>
            /// Native layout of the exception block handed to MiniDumpWriteDump. With Pack = 4 on a
            /// 64-bit process, ExceptionPointers sits at offset 4 and the 4-byte Bool at offset 12,
            /// for a size of 16. Default packing would place them at 8 and 16 and give 24.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 4)]
            public struct MiniDumpExceptionInformation
            {
                public uint ThreadId;
                public IntPtr ExceptionPointers;
                [MarshalAs(UnmanagedType.Bool)] public bool ClientPointers;
            }
        }

        #endregion

        #region Delegates

        /// <summary>
        /// Raw Win32 imports. SetLastError on MiniDumpWriteDump keeps its failure code available to
        /// Marshal.GetLastWin32Error. GetCurrentProcess returns a pseudo-handle that needs no
        /// closing.
        /// </summary>
        private class Functions
        {
            [DllImport("dbghelp.dll", EntryPoint = "MiniDumpWriteDump", CallingConvention = CallingConvention.StdCall,
                CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
            internal static extern bool MiniDumpWriteDump(IntPtr hProcess, uint processId, IntPtr hFile,
                uint dumpType, ref Types.MiniDumpExceptionInformation expParam, IntPtr userStreamParam,
                IntPtr callbackParam);

            [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId", ExactSpelling = true)]
            internal static extern uint GetCurrentThreadId();

            [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcessId", ExactSpelling = true)]
            internal static extern uint GetCurrentProcessId();

            [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess", ExactSpelling = true)]
            internal static extern IntPtr GetCurrentProcess();
        }

        #endregion

        #endregion

        /// <summary>
        /// Each call adds the handlers again, so calling it twice would log and dump every
        /// exception twice. The dispatcher hook only succeeds if the WPF Application object already
        /// exists when Start runs.
        /// </summary>
        public static void Start()
        {
            Logging.LogInfo("GlobalExceptionHandler start");

            // Without a loaded PresentationFramework there is no WPF application, and a process
            // that has none (a service) never has to load it.
            if (AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "PresentationFramework"))
            {
                HookDispatcher();
            }

            // The AppDomain event fires for exceptions on any thread that nothing else handled,
            // including threads outside the WPF dispatcher.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        /// <summary>
        /// NoInlining keeps the System.Windows types referenced here out of Start's own JIT
        /// compilation. They are therefore resolved only when this method actually runs, which
        /// happens only after PresentationFramework was found loaded.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void HookDispatcher()
        {
            // Current is null when no WPF Application object has been created, in which case
            // nothing is hooked.
            if (System.Windows.Application.Current != null)
            {
                System.Windows.Application.Current.DispatcherUnhandledException +=
                    OnDispatcherUnhandledException;
            }
        }

        /// <summary>
        /// Passes exitApplication as false and then marks the exception handled, so after logging
        /// and dumping the WPF application keeps running instead of being torn down.
        /// </summary>
        private static void OnDispatcherUnhandledException(object sender,
            System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            HandleUnhandledException(sender, e.Exception, false);
            e.Handled = true;
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // IsTerminating decides whether the process is killed right after the dump is written.
            HandleUnhandledException(sender, (Exception)e.ExceptionObject, e.IsTerminating);
        }

        /// <summary>
        /// Public so other code can report an exception it caught. By default it does not exit. The
        /// order is log, dump, then optional kill, so the dump is complete before Kill. Any failure
        /// inside is logged rather than rethrown, so the handler itself never throws.
        /// </summary>
        public static void HandleUnhandledException(object sender, Exception ex, bool exitApplication = false)
        {
            try
            {
                Logging.LogError("Unhandled Exception occurred:" + Environment.NewLine + ex);
                Dump(sender, ex);

                if (exitApplication)
                {
                    Process.GetCurrentProcess().Kill();
                }
            }
            catch (Exception e)
            {
                // ex may be null when a caller passes none. This keeps the failure message
                // buildable in that case.
                var sExType = ex != null ? ex.GetType().Name : "<null>";
                Logging.LogError(
                    $"Exception occurred in GlobalExceptionHandler.HandleUnhandledException({sender ?? "<null>"}, {sExType}, {exitApplication}):{Environment.NewLine}{e}");
            }
        }

        /// <summary>
        /// Purge, id, folder and file run in that order, and the .dmp file is written only when the
        /// folder was newly created here. If GetMiniDumpId fails, the id is empty and the path
        /// becomes the dump root itself. That root already exists, so CreateMiniDumpDirectory
        /// returns false and no dump is written.
        /// </summary>
        private static string Dump(object sender, Exception ex)
        {
            PurgeMiniDumpsDir();

            var sProcessId = GetMiniDumpId();

            string sParentDumpFolderPath;
            var fCreatedDump = CreateMiniDumpDirectory(sProcessId, out sParentDumpFolderPath);

            // 4. Write .dmp file
            var sDmpFileName = sProcessId + ".dmp";
            // The file carries the same name as its folder; for an id X the file is X\X.dmp under
            // the dump root.
            var sDmpFilePath = Path.Combine(sParentDumpFolderPath, sDmpFileName);

            if (fCreatedDump)
            {
                var fDumpWritten = WriteMiniDump(ex, sDmpFilePath);
                if (fDumpWritten)
                {
                    Logging.LogError($"Minidump successfully written to {sDmpFilePath}");
                }
                else
                {
                    Logging.LogError("Error writing minidump");
                }
            }

            return sParentDumpFolderPath;
        }

        /// <summary>
        /// Removes at most one folder per call, the one whose name holds the earliest timestamp,
        /// and only when there are ten or more. Example: ten folders become nine, then Dump adds
        /// the new one and the count is back to ten. All failures are logged and swallowed, so a
        /// failed purge never stops the dump.
        /// </summary>
        private static void PurgeMiniDumpsDir()
        {
            try
            {
                // Purge the Dump folder history preserving the most recent MaxNumMiniDumps number of dumps.
                var sDumpsDirPath = CommonResources.GetDumpFolderPath();
                if (Directory.Exists(sDumpsDirPath))
                {
                    var sDumpFolders = Directory.GetDirectories(sDumpsDirPath);
                    if (sDumpFolders != null && sDumpFolders.Length >= MaxNumMiniDumps)
                    {
                        // Find and then delete the oldest minidump folder
                        string sOldestDir = null;

                        // as BranoTor crash can occur really fast, use miliseconds resolution
                        var oldestDateTime = DateTime.MaxValue;

                        // match path content that relates to DateTime.Now.ToString(MiniDumpDateTimeFormat), i.e 2017-07-11_10-45-20-123
                        var dtRx = new System.Text.RegularExpressions.Regex(
                            @"[0-9]{4}-[0-9]{2}-[0-9]{2}_[0-9]{2}-[0-9]{2}-[0-9]{2}-[0-9]{3}");

                        // A folder name without a timestamp yields an empty match value,
                        // TryParseExact fails and the folder is skipped, so it is never chosen for
                        // deletion. Ties keep the first folder in GetDirectories order because the
                        // comparison is strict.
                        foreach (var sDumpFolder in sDumpFolders)
                        {
                            var matchRes = dtRx.Match(sDumpFolder);
                            if (matchRes != null)
                            {
                                if (DateTime.TryParseExact(matchRes.Value, MiniDumpDateTimeFormat,
                                        System.Globalization.CultureInfo.InvariantCulture, DateTimeStyles.None,
                                        out var dtCurr) && (dtCurr < oldestDateTime))
                                {
                                    oldestDateTime = dtCurr;
                                    sOldestDir = sDumpFolder;
                                }
                            }
                        }

                        // delete oldest directory
                        if (sOldestDir != null && Directory.Exists(sOldestDir))
                        {
                            // A failed delete is logged here and does not reach the outer catch.
                            try
                            {
                                Directory.Delete(sOldestDir, true);
                            }
                            catch (Exception ex)
                            {
                                Logging.LogError(
                                    $"Exception occurred in GlobalExceptionHandler.PurgeMiniDumpsDir() while deleting folder {sOldestDir ?? "<null>"}:{Environment.NewLine}{ex}");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.LogError("Exception occurred in GlobalExceptionHandler.PurgeMiniDumpsDir():" +
                                         Environment.NewLine + ex);
            }
        }

        /// <summary>
        /// Returns true only when this call created the folder. An already existing folder returns
        /// false, so an earlier dump folder is never reused. currentDumpDir stays empty if reading
        /// the dump root path throws.
        /// </summary>
        private static bool CreateMiniDumpDirectory(string dumpId, out string currentDumpDir)
        {
            var fCreatedDump = false;
            currentDumpDir = String.Empty;

            try
            {
                currentDumpDir = Path.Combine(CommonResources.GetDumpFolderPath(), dumpId);

                if (!Directory.Exists(currentDumpDir))
                {
                    // Creation failures are swallowed without logging and only turn the result
                    // into false.
                    try
                    {
                        Directory.CreateDirectory(currentDumpDir);
                        fCreatedDump = true;
                    }
                    catch
                    {
                        fCreatedDump = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.LogError(
                              $"Exception occurred in GlobalExceptionHandler.CreateMiniDumpDirectory({dumpId ?? "<null>"}, {currentDumpDir ?? "<null>"}):{Environment.NewLine}{ex}");
            }

            return fCreatedDump;
        }

        /// <summary>
        /// Builds the id as the process file name, an underscore and the millisecond timestamp.
        /// "Unknown.exe" stands in when MainModule is null. Any exception is logged and leaves the
        /// result empty, which Dump then ends up skipping.
        /// </summary>
        private static string GetMiniDumpId()
        {
            var sResult = string.Empty;

            try
            {
                var sProcessName = "Unknown.exe";

                var currentProcess = Process.GetCurrentProcess();
                if (currentProcess != null)
                {
                    var currProcessMainModule = currentProcess.MainModule;
                    if (currProcessMainModule != null)
                    {
                        sProcessName = Path.GetFileName(currProcessMainModule.FileName);
                    }
                }

                // Uses local time, and the same format string that PurgeMiniDumpsDir parses.
                var sDateTimeNow = DateTime.Now.ToString(MiniDumpDateTimeFormat);

                sResult = sProcessName + "_" + sDateTimeNow;
            }
            catch (Exception ex)
            {
                Logging.LogError(
                              "Exception occurred in GlobalExceptionHandler.GetMiniDumpId():" + Environment.NewLine + ex);
            }

            return sResult;
        }

        /// <summary>
        /// Public entry point that can also be called directly with a target path. With a debugger
        /// attached it returns true without creating a file. FileMode.Create truncates any existing
        /// file, and FileShare.None locks it while dbghelp writes. The FileStream owns the handle
        /// and closes it after the call. Exceptions are logged and give false.
        /// </summary>
        public static bool WriteMiniDump(Exception ex, string fileName)
        {
            bool success = false;
            try
            {
                if (Debugger.IsAttached)
                {
                    Logging.LogInfo("Debugger detected, skipped Minidump");
                    return true;
                }

                using (var fs = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // Describes the faulting context to dbghelp with the current thread and the
                    // exception pointers reported by Marshal.GetExceptionPointers for this thread.
                    // ClientPointers false says those pointers belong to this process's own
                    // memory.
                    var exp = new Types.MiniDumpExceptionInformation
                    {
                        ThreadId = Functions.GetCurrentThreadId(), ClientPointers = false,
                        ExceptionPointers = Marshal.GetExceptionPointers()
                    };


                    // Dumps the current process into the open file handle with the Normal type and
                    // no user streams or callback. The native BOOL result becomes the return
                    // value.
                    success = Functions.MiniDumpWriteDump(Functions.GetCurrentProcess(),
                        Functions.GetCurrentProcessId(), fs.SafeFileHandle.DangerousGetHandle(), (uint)Types.MiniDumpOptions.Normal, ref exp,
                        IntPtr.Zero, IntPtr.Zero);
                }
            }
            catch (Exception e)
            {
                Logging.LogError("Exception writing MiniDump");
                Logging.LogError(e.Message);
            }

            return success;
        }
    }
}
