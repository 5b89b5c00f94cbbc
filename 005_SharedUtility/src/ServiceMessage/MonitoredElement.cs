/*
 * Holds a monitored element's description and failure flag, raising PropertyChanged only when
 * Description, ElementFailed or BoldAddendum is set to a different value. Description and
 * ElementFailed go through Newtonsoft.Json, while BoldAddendum and HyperlinkCommand are ignored by
 * it, so a deserialized instance has them at their defaults.
 */
using Newtonsoft.Json;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace SharedUtility.ServiceMessage
{
  public class MonitoredElement : INotifyPropertyChanged
  {
    private string _description = string.Empty;
    private bool _elementFailed;
    private string _boldAddendum = string.Empty;

    public MonitoredElement(string description, bool failed)
    {
      Description = description;
      ElementFailed = failed;
    }

    public MonitoredElement()
    {
      ;
    }


    public string Description
    {
      get
      {
        return _description;
      }
      set
      {
        // Comparing first means that assigning the current value raises no notification.
        if (_description != value)
        {
          _description = value;
          OnPropertyChanged();
        }
      }
    }
    public bool ElementFailed
    {
      get
      {
        return _elementFailed;
      }
      set
      {
        if (_elementFailed != value)
        {
          _elementFailed = value;
          OnPropertyChanged();
        }
      }
    }
    [JsonIgnore]
    public string BoldAddendum
    {
      get
      {
        return _boldAddendum;
      }
      set
      {
        if (_boldAddendum != value)
        {
          _boldAddendum = value;
          OnPropertyChanged();
        }
      }
    }

    [JsonIgnore]
    public ICommand HyperlinkCommand { get; set; }


    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// CallerMemberName supplies the calling setter's property name, so the setters pass no
    /// argument.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
  }
}
