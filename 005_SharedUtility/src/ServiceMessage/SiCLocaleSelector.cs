using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SharedUtility.ServiceMessage
{
  /// <summary>
  /// Chooses which translation to show based on the UI culture of the calling thread.
  /// </summary>
  public class SiCLocaleSelector
  {
    /// <summary>
    /// Figures out the best match from a list of available locales, given the currently used
    /// locale. The best match is used.
    /// </summary>
    /// <param name="availableLocales">
    /// The locales, for which entries exist.
    /// </param>
    /// <returns>
    /// The matching locale for the language string that the thread with the System.Threading.Thread.CurrentUICulture
    /// is running through.
    /// </returns>
    public static string FindLocale(List<string> availableLocales)
    {
      string foundLocale = string.Empty;
      string targetCulture = Thread.CurrentThread.CurrentUICulture.Name;
      string targetLanguage = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;

      // Matching is ordinal and case-sensitive throughout.
      foundLocale = availableLocales.FirstOrDefault(t => t.Equals(targetCulture));

      if (string.IsNullOrEmpty(foundLocale))
      {
        // try to find something close like en or it or fr
        foundLocale = availableLocales.FirstOrDefault(t => t.StartsWith(targetLanguage));
      }

      if (string.IsNullOrEmpty(foundLocale))
      {
        // try to default it to en-US if localization doesn't exist
        foundLocale = availableLocales.FirstOrDefault(t => t.Equals("en-US"));
      }

      if (string.IsNullOrEmpty(foundLocale))
      {
        // use the first one in the list if nothing has matched.
        foundLocale = availableLocales.First();
      }

      return foundLocale;
    }
  }
}
