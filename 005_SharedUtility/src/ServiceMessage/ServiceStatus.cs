/*
 * Service states; OK is zero and therefore the default value.
 */
namespace SharedUtility.ServiceMessage
{
	public enum ServiceStatus
	{
		OK,
		Missing,
		Warning,
		Error,
		Critical,
		DATA_PENDING,
		DATA_TIMEDOUT,
		DATA_ERROR,
	}
}
