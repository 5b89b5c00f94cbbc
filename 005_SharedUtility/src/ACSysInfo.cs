namespace SharedUtility
{
  /// <summary>
  /// This class provides functions to read information related to the AC PC system in a
  /// conventional AC PC PC.
  /// </summary>
  /// <remarks>
  /// This class depends on Windows® Management Instrumentation Command-line utility.
  /// </remarks>
  public class ACSysInfo
  {
    /// <summary>
    /// Both are null until the identifying number parses; RefNr can be set while Sn stays null.
    /// </summary>
    public long? RefNr { get; set; }
    public long? Sn { get; set; }

    /// <summary>
    /// This property can be used to store the result of a sanity check on the ACSysInfo in a later
    /// step.
    /// </summary>
    public bool IsValid { get; set; }

    /// <summary>
    /// This ctor is private. The object is populated via the static 'Get' method.
    /// </summary>
    private ACSysInfo()
    {
      ;
    }
    /// <summary>
    /// Expects one 'S' separating the two numbers, with a single leading character before the
    /// reference number. Example: "X123S456" gives RefNr 123 and Sn 456.
    /// </summary>
    public ACSysInfo(string identifyingNumber)
    {
      IsValid = false;

      if (!string.IsNullOrEmpty(identifyingNumber))
      {
        string[] tmp = identifyingNumber.Split('S');
        if (tmp.Length != 2)
        {
          return;
        }

        if (tmp[0].Length == 0)
        {
          return;
        }

        long refNr;
        // The first character is dropped before parsing, so a part of length one leaves an empty
        // string, which fails the parse.
        if (!long.TryParse(tmp[0].Remove(0, 1), out refNr))
        {
          return;
        }

        RefNr = refNr;

        if (!long.TryParse(tmp[1], out long sn))
        {
          return;
        }

        Sn = sn;

        IsValid = true;
      }
    }

    /// <summary>
    /// The factory method to populate an instance.
    /// </summary>
    /// <returns>
    /// The filled object.
    /// </returns>
    public static ACSysInfo Get()
    {
      return new ACSysInfo(WMICInfoProvider.GetIdentifyingNumber());
    }
  }
}
