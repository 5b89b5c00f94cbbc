/*
 * Holds one locale's status texts for a service message, read from JSON by Newtonsoft, which
 * rejects the message when an Always property is missing or null. SiCServiceMessage.GetAllLocales
 * collects the Locale values for SiCLocaleSelector.
 */
using Newtonsoft.Json;
using System.Collections.ObjectModel;

namespace SharedUtility.ServiceMessage
{
  /// <summary>
  /// Provides a translated info element i.e. 'Status' message for the SnM message sent.
  /// </summary>
  public class SiCServiceTranslation
  {
    public SiCServiceTranslation()
    {
      StatusString = string.Empty;
      CommandName = string.Empty;
      MonitoredElements = new ObservableCollection<MonitoredElement>();
    }

    [JsonProperty(Required = Required.Always)]
    public string Locale { get; set; }
    [JsonProperty(Required = Required.Always)]
    public string MonitoredFeature { get; set; }
    [JsonProperty(Required = Required.Always)]
    public string StatusString { get; set; }
    [JsonProperty(Required = Required.Always)]
    public string Limit { get; set; }
    /// <summary>
    /// Default lets this and PopupCommandName be left out. CommandName then keeps the constructor's
    /// empty string, while PopupCommandName stays null.
    /// </summary>
    [JsonProperty(Required = Required.Default)]
    public string CommandName { get; set; }
    [JsonProperty(Required = Required.Default)]
    public string PopupCommandName { get; set; }
    [JsonProperty(Required = Required.Always)]
    public ObservableCollection<MonitoredElement> MonitoredElements { get; set; }
  }
}
