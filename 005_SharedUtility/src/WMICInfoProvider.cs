using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace SharedUtility
{
  /// <summary>
  /// Promvides functions to read relevant information from the Windows Management Instrumentation
  /// Command Line.
  /// </summary>
  /// <remarks>
  /// Returns all values as strings, partly with known formatting.
  /// </remarks>
  public class WMICInfoProvider
  {
    /// <summary>
    /// Keys match the names WMIC prints on the left of "=" in list output; ComputerName is added
    /// under its own key.
    /// </summary>
    protected internal static string _fieldNameVendor = "Vendor";
    protected internal static string _fieldNameName = "Name";
    protected internal static string _fieldNameVersion = "Version";
    protected internal static string _fieldNameIdentifyingNumber = "IdentifyingNumber";
    protected internal static string _fieldNameSKUNumber = "SKUNumber";
    protected internal static string _fieldNameUUID = "UUID";
    protected internal static string _fieldNameComputerName = "ComputerName";

    /// <summary>
    /// The environment variable is expanded at call time, so the path works on any system drive.
    /// </summary>
    private static string _wmicExecutablePath = "%SystemRoot%\\System32\\wbem\\WMIC.exe";
    private static string _wmicCsProductQueryString = "csproduct list /format";
    private static string _wmicComputerNameQueryString = "computersystem get name";
    /// <summary>
    /// Filled once on first access and kept for the process lifetime; later WMI changes are not
    /// seen.
    /// </summary>
    private static Dictionary<string, string> _WMICData = null;

    /// <summary>
    /// Returns the 'Name' field of the CsProduct.
    /// </summary>
    /// <returns>
    /// The 'Name' field of the CsProduct or an empty string.
    /// </returns>
    public static string GetName()
    {
      return GetField(_fieldNameName);
    }

    /// <summary>
    /// Returns the 'Version' field of the CsProduct.
    /// </summary>
    /// <returns>
    /// The 'Version' field of the CsProduct or an empty string.
    /// </returns>
    public static string GetVersion()
    {
      return GetField(_fieldNameVersion);
    }

    /// <summary>
    /// Returns the 'IdentifyingNumber' field of the CsProduct.
    /// </summary>
    /// <returns>
    /// The 'IdentifyingNumber' field of the CsProduct or an empty string.
    /// </returns>
    public static string GetIdentifyingNumber()
    {
      return GetField(_fieldNameIdentifyingNumber);
    }

    /// <summary>
    /// Returns the 'Vendor' field of the CsProduct.
    /// </summary>
    /// <returns>
    /// The 'Vendor' field of the CsProduct or an empty string.
    /// </returns>
    public static string GetVendor()
    {
      return GetField(_fieldNameVendor);
    }

    /// <summary>
    /// Returns the 'SKUNumber' field of the CsProduct.
    /// </summary>
    /// <returns>
    /// The 'SKUNumber' field of the CsProduct or an empty string.
    /// </returns>
    public static string GetSKUNumber()
    {
      return GetField(_fieldNameSKUNumber);
    }

    /// <summary>
    /// Returns the 'UUID' field of the CsProduct.
    /// </summary>
    /// <returns>
    /// The 'UUID' field of the CsProduct or an empty string.
    /// </returns>
    public static string GetUUID()
    {
      return GetField(_fieldNameUUID);
    }

    /// <summary>
    /// Returns the Computername.
    /// </summary>
    /// <returns>
    /// The Computername or an empty string.
    /// </returns>
    public static string GetComputerName()
    {
      return GetField(_fieldNameComputerName);
    }

    /// <summary>
    /// Returns the value of the field 'fieldName' in the WMIC csproduct list.
    /// </summary>
    /// <param name="fieldName">
    /// The element in the list.
    /// </param>
    /// <returns>
    /// The value.
    /// </returns>
    protected internal static string GetField(string fieldName)
    {
      string retVal = null;
      if (!String.IsNullOrEmpty(fieldName))
      {
        if (_WMICData == null)
        {
          GetWMICData();
        }

        // Returns null, not an empty string, for an unknown field or an empty field name.
        _WMICData.TryGetValue(fieldName, out retVal);
      }

      return retVal;
    }

    /// <summary>
    /// Runs two WMIC queries. If either fails, the dictionary keeps whatever entries were read
    /// before the failure.
    /// </summary>
    private static void GetWMICData()
    {
      _WMICData = new Dictionary<string, string>();

      Process process = new Process()
      {
        StartInfo = new ProcessStartInfo()
        {
          FileName = Environment.ExpandEnvironmentVariables(_wmicExecutablePath),
          Arguments = _wmicCsProductQueryString,
          UseShellExecute = false,
          RedirectStandardOutput = true,
          CreateNoWindow = true
        }
      };

      try
      {
        process.Start();
        string line;
        while ((line = process.StandardOutput.ReadLine()) != null)
        {
          if (!String.IsNullOrWhiteSpace(line))
          {
            // Only the text before the second "=" is kept, so a value that itself contains "=" is
            // cut short.
            string[] tmp = line.Split('=');
            if (tmp != null && (tmp.Length >= 2))
            {
              // Add throws on a repeated key; the catch below then stops reading the remaining
              // lines.
              _WMICData.Add(tmp[0].Trim(), tmp[1].Trim());
            }
          }
        }
      }
      catch (Exception ex)
      {
        Logging.LogError(ex.Message, "");
      }

      // Also closes the redirected output and releases the process handle.
      process.Dispose();

      process = new Process()
      {
        StartInfo = new ProcessStartInfo()
        {
          FileName = Environment.ExpandEnvironmentVariables(_wmicExecutablePath),
          Arguments = _wmicComputerNameQueryString,
          UseShellExecute = false,
          RedirectStandardOutput = true,
          CreateNoWindow = true
        }
      };

      try
      {
        process.Start();
        string line;
        int counter = 0;
        while ((line = process.StandardOutput.ReadLine()) != null)
        {
          counter += 1;
          // The first line of "get name" output is the column header, so it is skipped.
          if (counter > 1 && !String.IsNullOrWhiteSpace(line))
          {
            _WMICData.Add(_fieldNameComputerName, line.Trim());
          }
        }
      }
      catch (Exception ex)
      {
        Logging.LogError(ex.Message, "");
      }

      process.Dispose();
    }
  }
}
