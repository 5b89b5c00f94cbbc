// Stand-in for the WCF service contract IConnectCenterNotificationController of the outside
// assembly Evvovik.ConnectCenter.AutoUpdate.InterfacesNova (the local auto-update service's
// interface). Only the members its callers use.
using System.ServiceModel;

namespace Evvovik.ConnectCenter.AutoUpdate.InterfacesNova
{
	[ServiceContract]
	public interface IConnectCenterNotificationController
	{
		/// <summary>
		/// Tells the service that an application started; jsonPayload carries the extra settings.
		/// </summary>
		[OperationContract]
		void NovaApplicationStarted(string applicationName, string applicationVersion, string applicationBaseDirectory, string uiCultureName, string jsonPayload);
	}
}
