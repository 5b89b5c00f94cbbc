/*
 * Declares the start notification in two forms. The string form is marked obsolete and points
 * callers to the context form.
 */
using Evvovik.ConnectCenter.AutoUpdate.InterfacesNova.Messages;
using Evvovik.ConnectCenter.AutoUpdate.InterfacesNova.Messages.V1;
using System;
using System.Globalization;
using System.IO.Pipes;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Evvovik.ConnectCenter.AutoUpdate.NotificationController
{
	public interface IConnectCenterNotificationHelper
	{
		[Obsolete("Please use NotifyAutoUpdateAboutApplicationStart(ConnectCenterNotificationContext context) instead.")]
		void NotifyAutoUpdateAboutApplicationStart(string applicationName, string applicationVersion, string applicationBaseDirectory, CultureInfo uiCultureInfo, bool startedAsNovaPlugin);

		/// <summary>
		/// The context must carry a non-null ApplicationVersion, because the shown implementation
		/// calls ToString on it.
		/// </summary>
		void NotifyAutoUpdateAboutApplicationStart(ConnectCenterNotificationContext context);
	}
}
