// Stand-in for the namespace Evvovik.ConnectCenter.AutoUpdate.InterfacesNova.Messages of the
// outside contract assembly: the JSON names of the payload that the message classes use.
namespace Evvovik.ConnectCenter.AutoUpdate.InterfacesNova.Messages
{
	public static class PayloadPropertyNames
	{
		/// <summary>
		/// Same wire name as ConnectCenterNotificationContext.StartedAsNovaPlugin.
		/// </summary>
		public const string StartedAsNovaPlugin = "StartedAsNovaPlugin";
	}
}
