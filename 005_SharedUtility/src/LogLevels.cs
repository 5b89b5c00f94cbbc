/*
 * Log levels whose underlying values rise from Trace (0) to Fatal (5).
 */
namespace SharedUtility
{
	public enum LogLevels
	{
		Trace,
		Debug,
		Info,
		Warn,
		Error,
		Fatal,
	}
}
