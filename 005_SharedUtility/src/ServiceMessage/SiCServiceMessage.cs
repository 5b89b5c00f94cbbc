using Newtonsoft.Json;
using System.Collections.Generic;

namespace SharedUtility.ServiceMessage
{
  /// <summary>
  /// The root object of a status message; every property is Required.Always, so a payload missing
  /// any of them fails to deserialize.
  /// </summary>
  public class SiCServiceMessage
  {
    public SiCServiceMessage()
    {
      Notifications = new List<SiCMultiLingualServiceNotification>();
      // Lists created here are replaced by the deserialized ones; a JSON null is rejected because
      // the properties are Required.Always.
      Translations = new List<SiCServiceTranslation>();
    }

    /// <summary>
    /// Mandatory. Set by the message sending process.
    /// </summary>
    [JsonProperty(Required = Required.Always)]
    public int ServiceType { get; set; }
    /// <summary>
    /// Mandatory. Set by the message sending process.
    /// </summary>
    [JsonProperty(Required = Required.Always)]
    public string TimeStamp { get; set; }
    /// <summary>
    /// Mandatory. Set by the message sending process.
    /// </summary>
    [JsonProperty(Required = Required.Always)]
    public long Sequence { get; set; }
    /// <summary>
    /// Mandatory. Set by the message sending process.
    /// </summary>
    [JsonProperty(Required = Required.Always)]
    public string ServiceName { get; set; }
    /// <summary>
    /// Mandatory. Set by the message sending process.
    /// </summary>
    [JsonProperty(Required = Required.Always)]
    public string ServiceVersion { get; set; }
    /// <summary>
    /// Mandatory. Set by the message sending process.
    /// </summary>
    [JsonProperty(Required = Required.Always)]
    public ServiceStatus Status { get; set; }
    /// <summary>
    /// Mandatory. Set by the message sending process.
    /// </summary>
    [JsonProperty(Required = Required.Always)]
    public string ServiceIcon { get; set; }
    /// <summary>
    /// Mandatory. Set by the message sending process.
    /// </summary>
    [JsonProperty(Required = Required.Always)]
    public List<SiCServiceTranslation> Translations { get; set; }
    /// <summary>
    /// Can be an empty array, but it must be present.
    /// </summary>
    [JsonProperty(Required = Required.Always)]
    public List<SiCMultiLingualServiceNotification> Notifications { get; set; }

    /// <summary>
    /// Feed this to SiCLocaleSelector.FindLocale; an empty Translations list makes that call
    /// throw.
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
