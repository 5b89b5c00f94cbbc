/*
 * Gives callers the public interface while the controller that makes the pipe call stays internal.
 */
namespace Evvovik.ConnectCenter.AutoUpdate.NotificationController
{
	public class ConnectCenterNotificationHelperFactory
	{
		public static IConnectCenterNotificationHelper Create()
		{
			return new ConnectCenterNotificationController();
		}
	}
}
