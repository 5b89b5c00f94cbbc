using Newtonsoft.Json;

namespace BranoTor.BrideLin.DataTypes
{
    public class EmptyPayload
    {
    }

    /// <summary>
    /// The message is required, so a success body such as {"ExportFolder": ...} does not parse as
    /// an error and is handed on as raw content.
    /// </summary>
    public class ErrorPayload
    {
        [JsonProperty(PropertyName="message", Required=Required.Always)]
        public string Message { get; set; }

        [JsonProperty(PropertyName="code")]
        public int Code { get; set; }
    }
}
