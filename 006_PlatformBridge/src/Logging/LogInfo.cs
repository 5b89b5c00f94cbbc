/*
 * Holds one immutable log entry. ParentProcessLogger serializes it to JSON with the keys Message,
 * File, Line and Method.
 */
namespace PlatformBridge.Logging
{
    public class LogInfo
    {
        #region Public Properties

        public string Message { get; }
        public string File { get; }
        public int Line { get; }
        public string Method { get; }

        #endregion

        #region Construction

        public LogInfo(string message, string file, int line, string method)
        {
            Message = message;
            File = file;
            Line = line;
            Method = method;
        }
        #endregion
    }
}
