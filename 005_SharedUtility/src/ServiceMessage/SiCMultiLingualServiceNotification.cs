using Newtonsoft.Json;
using System.Collections.Generic;

namespace SharedUtility.ServiceMessage
{
  /// <summary>
  /// One notification with its text in several locales.
  /// </summary>
  public class SiCMultiLingualServiceNotification
  {
    /// <summary>
    /// Constructor for use in deserialization.
    /// </summary>
    public SiCMultiLingualServiceNotification()
    {
      // Defaults here apply only when the object is built in code; deserialization demands every
      // Required.Always property.
      Translations = new List<SiCServiceNotification>();
      MessageID = string.Empty;
      IgnoreKey = string.Empty;
    }

    /// <summary>
    /// Translations for 'Notification'. Mandatory.
    /// </summary>
    [JsonProperty(Required = Required.Always)]
    public List<SiCServiceNotification> Translations { get; set; }

    /// <summary>
    /// If present the notification is shown as a popup window. Mandatory.
    /// </summary>
    [JsonProperty(Required = Required.Always)]
    public string MessageID { get; set; }

    /// <summary>
    /// If present this value is used instead of the 'MessageId' in storing an ignore observation.
    /// </summary>
    [JsonProperty(Required = Required.Always)]
    public string IgnoreKey { get; set; }

    /// <summary>
    /// The 'HasIgnoreButton' property is set from 'Notification'. Mandatory.
    /// </summary>
    [JsonProperty(Required = Required.Always)]
    public bool HasIgnoreButton { get; set; }

    /// <summary>
    /// The 'HasIgnoreComboBox' property is set from 'Notification'. Mandatory.
    /// </summary>
    [JsonProperty(Required = Required.Always)]
    public bool HasIgnoreComboBox { get; set; }

    /// <summary>
    /// Returns locales in translation order, which decides the fallback used by FindLocale.
    /// </summary>
    public List<string> GetAllLocales()
    {
      var locales = new List<string>();

      foreach (var t in Translations)
      {
        locales.Add(t.Locale);
      }

      return locales;
    }
  }
}
