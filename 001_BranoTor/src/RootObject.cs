using System;
using Newtonsoft.Json;

/// <summary>
/// Top-level object of the JSON file; deserialization fails when Data is missing.
/// </summary>
public class RootObject
{
    /// <summary>
    /// Version of the file itself. (This is used if in the future we have to change the way
    /// we parse the data coming from the output of the executable or if we have any schema change).
    /// </summary>
    public string Version { get; set; }

    /// <summary>
    /// Result of the filtering.
    /// </summary>
    [JsonProperty(Required = Required.Always)]
    public Datum[] Data { get; set; }
}

/// <summary>
/// One age bucket of folders; the totals describe the whole bucket and FoundCases must be present.
/// </summary>
public class Datum
{
    /// <summary>
    /// This entry was last written.
    /// </summary>
    public DateTime Timestamp { get; set; }
    /// <summary>
    /// This entry was last written more than this number of days.
    /// </summary>
    public int Days { get; set; }
    /// <summary>
    /// Folders in this bucket sums up to this value in bytes.
    /// </summary>
    public long TotalSize { get; set; }
    /// <summary>
    /// Total files in this bucket.
    /// </summary>
    public int NumberFiles { get; set; }
    /// <summary>
    /// Found cases under this bucket.
    /// </summary>
    [JsonProperty(Required = Required.Always)]
    public FoundCase[] FoundCases { get; set; }
}

/// <summary>
/// A single case within a bucket; every field is required, so an entry missing any of them makes
/// deserialization fail.
/// </summary>
public class FoundCase
{
    /// <summary>
    /// Case is found under this name.
    /// </summary>
    [JsonProperty(Required = Required.Always)]
    public string CaseName { get; set; }

    /// <summary>
    /// Case is associated with this patient.
    /// </summary>
    [JsonProperty(Required = Required.Always)]
    public string PatientName { get; set; }

    /// <summary>
    /// The case size in bytes.
    /// </summary>
    [JsonProperty(Required = Required.Always)]
    public long TotalSize { get; set; }

    /// <summary>
    /// The case is last seen in this time.
    /// </summary>
    [JsonProperty(Required = Required.Always)]
    public DateTime LastModified { get; set; }

    /// <summary>
    /// All the entfiles under this case are listed here.
    /// </summary>
    [JsonProperty(Required = Required.Always)]
    public string[] EntFilePaths { get; set; }
}
