/*
 * Starts external executables, keeps one Process per executable name, and stops them on request.
 * It also kills OS processes by name and relays child output to the application log. Each method
 * finds its process by the name given to StartProcess. Every path that confirms an exit closes the
 * Process and removes its entry, so later calls with that name find nothing. StopProcess first
 * asks the process to close its main window and kills it if that fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using SharedUtility;
using static PlatformBridge.DSCore.DSCoreConstants;
using PlatformBridge.Logging;

namespace BranoTor.Managers
{
  public class DSExternalProcessManager
  {
    /// <summary>
    /// The key is the exact string passed to StartProcess, so "X.exe" and "x.exe" are separate
    /// entries.
    /// </summary>
    private IDictionary<string, Process> Processes { get; set; }

    public DSExternalProcessManager()
    {
      Processes = new Dictionary<string, Process>();
    }

    public bool StartProcess(string executableName, string workingDirectory = null, bool logForProcess = false,
      bool killExistingProcess = false)
    {
      if (string.IsNullOrEmpty(executableName))
      {
        return false;
      }
      
      // A name that is already registered is rejected unless killExistingProcess is set; otherwise
      // the old process is stopped or killed first.
      if (Processes.ContainsKey(executableName))
      {
        if (!killExistingProcess)
        {
          return false;
        }

        // StopProcess returns false when the entry is missing or has already exited.
        // IsProcessRunning then removes an exited entry, so only a live process reaches
        // KillProcess.
        var result = StopProcess(executableName);
        if (!result && IsProcessRunning(executableName))
        {
          result = KillProcess(executableName);
          if (!result)
          {
            return false;
          }
        }
      }

      if (string.IsNullOrEmpty(workingDirectory))
      {
        // A missing working directory defaults to the application's base directory, not the
        // current directory.
        workingDirectory = AppDomain.CurrentDomain.BaseDirectory;
      }

      // Redirecting output requires UseShellExecute to be false.
      var startInfo = new ProcessStartInfo
      {
        WorkingDirectory = workingDirectory,
        FileName = executableName,
        UseShellExecute = false,
        RedirectStandardOutput = logForProcess,
        RedirectStandardError = logForProcess
      };

      var process = new Process
      {
        StartInfo = startInfo
      };

      try
      {
        if (logForProcess)
        {
          // Handlers are attached before Start. A null Data value, which signals end of stream, is
          // dropped by LogMessageFromChildProcess.
          process.OutputDataReceived += (_, args) =>
          { LogMessageFromChildProcess(args?.Data, executableName, false); };
          process.ErrorDataReceived += (_, args) =>
          { LogMessageFromChildProcess(args?.Data, executableName, true); };
        }
        
        process.Start();

        if (logForProcess)
        {
          // Asynchronous reading can only begin after Start; without it the redirected pipes are
          // never drained.
          process.BeginOutputReadLine();
          process.BeginErrorReadLine();
        }
        
        // The process is registered only after Start succeeds. If Start throws, nothing is stored
        // and the method returns false.
        Processes.Add(executableName, process);

        return true;

      }
      catch (Exception e)
      {
        Logging.LogError(e.Message);
      }

      return false;
    }

    public bool StopProcess(string executableName)
    {
      if (!Processes.TryGetValue(executableName, out var process))
      {
        return false;
      }

      if (!IsProcessRunning(executableName))
      {
        return false;
      }

      var result = false;
      try
      {
        // CloseMainWindow returns false for a process without a main window, so such processes go
        // straight to KillProcess.
        result = process.CloseMainWindow();
      }
      catch (InvalidOperationException e)
      {
        // InvalidOperationException here means the Process has no live process behind it, so this
        // counts as stopped and the entry is dropped.
        Logging.LogError(e.Message);
        process.Close();
        Processes.Remove(executableName);
        return true;
      }

      if (result)
      {
        // The loop polls 100 times (i = 0, 100, …, 9900) with a 100 ms sleep, giving the process
        // about 10 seconds to exit before it is killed.
        for (int i = 0; i < 10000; i += 100)
        {
          try
          {
            if (process.HasExited)
            {
              process.Close();
              Processes.Remove(executableName);
              return true;
            }
          }
          catch (Exception e)
          {
            Logging.LogError(e.Message);
            break;
          }
          Thread.Sleep(100);
        }
      }

      // Reached when the window could not be closed, the wait ran out, or HasExited threw.
      return KillProcess(process, executableName);
    }

    public bool KillProcess(string executableName)
    {
      if (!Processes.TryGetValue(executableName, out var process))
      {
        return false;
      }
      return KillProcess(process, executableName);
    }

    private bool KillProcess(Process process, string executableName)
    {
      if (process == null)
      {
        return false;
      }

      try
      {
        process.Kill();
      }
      catch (Exception e)
      {
        Logging.LogError(e.Message);
        return false;
      }

      try
      {
        // If the wait times out after 10 seconds, the method returns false and the entry stays
        // registered.
        if (!process.WaitForExit(10000))
        {
          return false;
        }
      }
      catch (Exception e)
      {
        Logging.LogError(e.Message);
        return false;
      }

      process.Close();
      Processes.Remove(executableName);

      return true;
    }

    public bool IsProcessRunning(string executableName)
    {
      if (!Processes.TryGetValue(executableName, out var process))
      {
        return false;
      }
      return IsProcessRunning(process, executableName);
    }

    /// <summary>
    /// Besides answering, this removes exited entries. If HasExited throws, the process is assumed
    /// to be still running.
    /// </summary>
    private bool IsProcessRunning(Process process, string executableName)
    {
      if (process == null) return false;
      
      try
      {
        if (process.HasExited)
        {
          process.Close();
          Processes.Remove(executableName);
          return false;
        }
      }
      catch (Exception e)
      {
        Logging.LogError(e.Message);
      }

      return true;
    }

    public void AttemptEverythingToStopProcess(string executableName)
    {
      // StopProcess already falls back to killing, so the kill below is a second attempt. A name
      // that was never registered shows up here as "already terminated".
      if (!StopProcess(executableName))
      {
        Logging.LogDebug("An error occurred while trying to stop the process.");
        if (!IsProcessRunning(executableName))
        {
          Logging.LogDebug("Process was already terminated.");
          return;
        }

        Logging.LogInfo("Process is still running. Attempting to kill it.");

        if (!KillProcess(executableName))
        {
          Logging.LogError("Killing the process failed.");
          return;
        }

        Logging.LogDebug("Process killed successfully.");
      }

      // Also logged after a successful kill on the fallback path.
      Logging.LogDebug("Stopped process " + executableName + ".");
    }

    /// <summary>
    /// Works on every OS process with that name, whoever started it, and leaves the dictionary of
    /// any instance untouched.
    /// </summary>
    public static void TerminateProcessWithOwnLifetime(string executableName, bool everySingleOneOfThem)
    {
      if (executableName.EndsWith(".exe"))
      {
        try
        {
          // GetProcessesByName expects the name without extension, so "BranoTorServer.exe"
          // becomes "BranoTorServer". The check is case-sensitive, so ".EXE" is left in place.
          executableName = executableName.Substring(0, executableName.Length - 4);
        }
        catch (ArgumentOutOfRangeException)
        {
          Logging.LogError(executableName + " is not a valid executable name.");
          return;
        }
      }

      try
      {
        Process[] processes = Process.GetProcessesByName(executableName);

        if (processes.Length < 1)
        {
          Logging.LogInfo("There are no processes started from executable " + executableName + ".");
          return;
        }

        // When several processes match and everySingleOneOfThem is false, none is killed; the
        // handles are only released.
        if (processes.Length > 1 && !everySingleOneOfThem)
        {
          Logging.LogWarn("There are multiple processes started from " + executableName + ".");
          processes.ForEach(process => process.Dispose());
          return;
        }

        processes.ForEach(process =>
        {
          try
          {
            process.Kill();
            // A process that is still alive after 10 seconds is disposed without a log entry.
            var wasTerminated = process.WaitForExit(10000);
            if (wasTerminated)
            {
              Logging.LogInfo("Killed process " + executableName + ".");
            }
          }
          catch (Exception e)
          {
            Logging.LogError("Failed to kill process " + executableName + ": " + e.Message);
          }
          finally
          {
            process.Dispose();
          }
        });
      }
      catch (Exception e)
      {
        Logging.LogError(e.Message);
      }
    }

    /// <summary>
    /// Logs a message from an external process.
    ///
    /// Messages from standard error are logged as errors, all others as information.
    ///
    /// If the message is in JSON format, it will be deserialized into a LogInfo object and
    /// its message, file, line number and method will be logged.
    /// 
    /// If the message is not in JSON format or cannot be deserialized, it will be logged as it is.
    /// </summary>
    /// <param name="message">The message to be logged.</param>
    /// <param name="executableName">The name of the executable that the message was received from.</param>
    /// <param name="isError">True if the message is from standard error, false otherwise.</param>
    private static void LogMessageFromChildProcess(string message, string executableName, bool isError)
    {
      if (string.IsNullOrEmpty(message)) return;
      
      SharedUtility.LogLevels level = isError ? SharedUtility.LogLevels.Error : SharedUtility.LogLevels.Info;
      // Any '{' anywhere in the line triggers a JSON attempt; plain text without braces skips
      // deserialization.
      bool isJson = message.IndexOf('{') >= 0;
      if (isJson == false)
      {
        // Only standard output lines get the ">>>>" prefix; error lines are logged unchanged.
        string toLog = isError ? message : ">>>>" + message;
        Logging.Log(level, toLog, executableName);
        return;
      }

      LogInfo info;
      try
      {
        info = Newtonsoft.Json.JsonConvert.DeserializeObject<LogInfo>(message);
      }
      catch (Exception)
      {
        string toLog = isError ? message : ">>>>" + message;
        Logging.Log(level, toLog, executableName);
        return;
      }

      string messageToLog = isError ? info.Message : ">>>>" + info.Message;
      Logging.Log(level, messageToLog, executableName, info.File, info.Line, info.Method);
    }
  }
}
