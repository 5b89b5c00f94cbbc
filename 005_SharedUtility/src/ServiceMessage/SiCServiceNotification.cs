using Newtonsoft.Json;

namespace SharedUtility.ServiceMessage
{
  /// <summary>
  /// A single-locale notification; only the three Required properties must be present in the JSON.
  /// </summary>
  public class SiCServiceNotification
  {
    public SiCServiceNotification()
    {

    }

    /// <summary>
    /// Mandatory. Locale e.g. en-US.
    /// </summary>
    [JsonProperty(Required = Required.Always)]
    public string Locale { get; set; }
    /// <summary>
    /// Mandatory. Text to be shown.
    /// </summary>
    [JsonProperty(Required = Required.Always)]
    public string NotificationText { get; set; }
    /// <summary>
    /// Mandatory. Message window header.
    /// </summary>
    [JsonProperty(Required = Required.Always)]
    public string NotificationHeader { get; set; }
    /// <summary>
    /// Provides an ignore text that is chosen by a user if the messaging receiver supports it.
    /// </summary>
    public string IgnoreText { get; set; }
    /// <summary>
    /// Show an ignore button. No option to chose to ignore. E.g. on YES button is usually sufficient to ignore a release note
    /// on the next message.
    /// </summary>
    public bool HasIgnoreButton { get; set; }
    /// <summary>
    /// This sets the different ignore options to be chosen by the user.
    /// </summary>
    public bool HasIgnoreComboBox { get; set; }
    /// <summary>
    /// Provides an ignore key that is usually used as an external reference for the ignore event.
    /// </summary>
    public string MessageID { get; set; }
    /// <summary>
    /// Provides an ignore key that is usually taken from 'MessageID'. If this not empty it is used instead of 'MessageID'.
    /// </summary>
    public string IgnoreKey { get; set; }
    /// <summary>
    /// Not marked Required, so it is 0 when the JSON omits it.
    /// </summary>
    public long SendingService { get; set; }
  }
}
