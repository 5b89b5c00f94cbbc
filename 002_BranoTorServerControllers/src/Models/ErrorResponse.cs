namespace BranoTorServer.Models
{
    /// <summary>
    /// Body of every error answer, serialized as {"error": "..."}.
    /// </summary>
    public class ErrorResponse
    {
        public string Error { get; set; }
    }
}
