using Newtonsoft.Json;
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace SharedUtility
{
  /// <summary>
  /// Every public method here logs and returns an empty value instead of throwing, so a missing
  /// resource surfaces only in the log.
  /// </summary>
  public static class EmbeddedResources
  {
    /// <summary>
    /// Returns the contents of the embedded resource file at 'resourcePath'.
    /// </summary>
    /// <param name="resourcePath">
    /// The path to the resource file.
    /// </param>
    /// <param name="callingAssembly">
    /// The assembly where the embedded resource file can be found. If null, the assembly the 
    /// calling function belongs to is used.
    /// </param>
    /// <returns>
    /// The content of the resource file or empty, if the resource file could not be found.
    /// </returns>
    public static string GetContent(String resourcePath, Assembly callingAssembly = null)
    {
      if (String.IsNullOrEmpty(resourcePath))
      {
        Logging.LogError("Invalid input.", "");
        return string.Empty;
      }

      // GetCallingAssembly is evaluated here, so it names the assembly that called this method; a
      // wrapper method in between would change which assembly is searched.
      Assembly assembly = callingAssembly ?? System.Reflection.Assembly.GetCallingAssembly();
      try
      {
        // GetManifestResourceStream yields null for an unknown name, which makes the CopyTo call
        // below throw the NullReferenceException caught further down.
        using (Stream stream = assembly.GetManifestResourceStream(resourcePath))
        using (MemoryStream ms = new MemoryStream())
        {
          stream.CopyTo(ms);
          return Encoding.UTF8.GetString(ms.ToArray());
        }
      }
      catch (NullReferenceException ex)
      {
        // can be thrown if the resource could not be found
        Logging.LogError(ex.Message, "");
        // Listing the names actually embedded shows the correct resource path, which is the
        // assembly's default namespace plus folder names joined by dots.
        LogEmbeddedResources(assembly);
        return string.Empty;
      }
      catch (Exception ex)
      {
        Logging.LogError(ex.Message, "");
        return string.Empty;
      }
    }

    /// <summary>
    /// Copies the content of the embedded resource file at 'source' to 'destination'.
    /// </summary>
    /// <param name="source">
    /// The embedded resource.
    /// </param>
    /// <param name="destination">
    /// The destination file. 
    /// </param>
    /// <param name="callingAssembly">
    /// The assembly where the embedded resource file can be found. If null, the assembly the 
    /// calling function belongs to is used.
    /// </param>
    public static void CopyToFile(String source, String destination, Assembly callingAssembly = null)
    {
      if (String.IsNullOrEmpty(source) || String.IsNullOrEmpty(destination))
      {
        Logging.LogError("Invalid input.", "");
        return;
      }

      // Same lookup rule as GetContent: the assembly that called CopyToFile is searched unless one
      // is passed.
      Assembly assembly = callingAssembly ?? System.Reflection.Assembly.GetCallingAssembly();
      try
      {
        // FileMode.Create truncates an existing destination, so the file is opened only for a
        // resource that exists; a missing one throws at CopyTo and leaves the destination as it was.
        using (Stream stream = assembly.GetManifestResourceStream(source))
        using (FileStream fs = stream == null ? null : new FileStream(destination, System.IO.FileMode.Create, FileAccess.Write))
        {
          stream.CopyTo(fs);
        }
      }
      catch (NullReferenceException ex)
      {
        // can be thrown if the resource could not be found
        Logging.LogError(ex.Message, "");
        LogEmbeddedResources(assembly);
      }
      catch (Exception ex)
      {
        Logging.LogError(ex.Message, "");
      }
    }

    /// <summary>
    /// Deserializes a JSON file embedded in the calling assembly at 'resourcePath' to an instance
    /// of T.
    /// </summary>
    /// <typeparam name="T">
    /// The type.
    /// </typeparam>
    /// <param name="resourcePath">
    /// The path to the resource file.
    /// </param>
    /// <returns>
    /// The Json configuration of the resource instance of T.
    /// </returns>
    public static T GetFromJson<T>(String resourcePath) where T : class
    {
      if (String.IsNullOrEmpty(resourcePath))
      {
        Logging.LogError("Invalid input", "");
        return null;
      }

      // The calling assembly is captured here and passed on, because GetContent's own
      // GetCallingAssembly would otherwise resolve to this library.
      Assembly assembly = System.Reflection.Assembly.GetCallingAssembly();
      String jsonString = GetContent(resourcePath, assembly);
      // A missing resource and an empty file both end here with null, without a JSON error.
      if (String.IsNullOrEmpty(jsonString))
      {
        return null;
      }

      try
      {
        // Attributes with Required.Always make this throw when a field is absent; that is logged
        // and null returned.
        return JsonConvert.DeserializeObject<T>(jsonString);
      }
      catch (Exception ex)
      {
        Logging.LogError(ex.Message, "");
        return null;
      }
    }

    /// <summary>
    /// Logs all embedded resources in the passed assembly.
    /// </summary>
    /// <param name="assembly">
    /// The assembly.
    /// </param>
    /// <param name="logLevel">
    /// The logLevel to be used.
    /// </param>
    private static void LogEmbeddedResources(Assembly assembly, LogLevels logLevel = LogLevels.Error)
    {
      if (assembly == null)
      {
        Logging.LogError("The passed assembly is null.", "");
        return;
      }

      try
      {
        AssemblyName assemblyName = assembly.GetName();

        // Get's all embedded resources as a resource name string array
        string[] names = assembly.GetManifestResourceNames();
        if (names.Length == 0)
        {
          Logging.LogError(string.Format("There are no embedded resources in assembly {0}.", assemblyName), "");
          return;
        }

        // Names are joined by newlines with no trailing newline after the last one.
        string message = string.Format("Embedded resources of assembly {0}:\n", assemblyName);
        for (int i = 0; i < names.Length; i++)
        {
          message += names[i];
          if (i < names.Length - 1)
          {
            message += '\n';
          }
        }

        Logging.Log(logLevel, message, "");
      }
      catch (Exception ex)
      {
        Logging.LogError(ex.Message, "");
      }
    }
  }
}
