/*
 * Both overloads send the same start notification to the service's named pipe. Each builds an
 * endpoint and channel, reduces the culture to its name, serializes a JSON payload, then makes one
 * NovaApplicationStarted call. The legacy overload sends only the plugin flag, wrapped in
 * StartedAsNovaPluginContainer. The context overload serializes the whole context, so the receiver
 * gets every JsonProperty field.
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
	/// <summary>
	/// Sends one start notification per call to the local auto-update service over a named pipe;
	/// each call builds its own channel factory and channel and closes both after the call, or
	/// aborts them when it fails.
	/// </summary>
	internal class ConnectCenterNotificationController : IConnectCenterNotificationHelper
	{
		[Obsolete("NotifyAutoUpdateAboutApplicationStart(...) is deprecated, please use NotifyAutoUpdateAboutApplicationStart(ConnectCenterNotificationContext context) instead.")]
		public void NotifyAutoUpdateAboutApplicationStart(string applicationName, string applicationVersion, string applicationBaseDirectory, CultureInfo uiCultureInfo, bool startedAsNovaPlugin)
		{
			var remoteAddress = new Uri("net.pipe://localhost/EvvovikConnectCenterAutoUpdateEventManager");

			var remoteChannelFactory = new ChannelFactory<InterfacesNova.IConnectCenterNotificationController>(new NetNamedPipeBinding(), new EndpointAddress(remoteAddress));

			InterfacesNova.IConnectCenterNotificationController channel = remoteChannelFactory.CreateChannel();
			// The receiver gets a culture name, not a CultureInfo; an empty string means no
			// culture was given.
			var uiCultureName = "";
			if (uiCultureInfo != null)
				uiCultureName = uiCultureInfo.Name;

			var payload = CreateJsonPayload(startedAsNovaPlugin);

			try
			{
				// The remaining arguments are passed as given, with no checks.
				channel.NovaApplicationStarted(applicationName, applicationVersion, applicationBaseDirectory, uiCultureName, payload);
				// Closing the factory also closes the channel it created.
				remoteChannelFactory.Close();
			}
			catch
			{
				// After a failure the factory is aborted, not closed, because closing a faulted
				// WCF channel can itself throw; the original exception is then rethrown unchanged.
				remoteChannelFactory.Abort();
				throw;
			}
		}

		public void NotifyAutoUpdateAboutApplicationStart(ConnectCenterNotificationContext context)
		{
			var remoteAddress = new Uri("net.pipe://localhost/EvvovikConnectCenterAutoUpdateEventManager");

			var remoteChannelFactory = new ChannelFactory<InterfacesNova.IConnectCenterNotificationController>(new NetNamedPipeBinding(), new EndpointAddress(remoteAddress));

			InterfacesNova.IConnectCenterNotificationController channel = remoteChannelFactory.CreateChannel();
			var uiCultureName = "";
			if (context.UiCultureInfo != null)
				uiCultureName = context.UiCultureInfo.Name;

			var payload = CreateJsonPayload(context);

			try
			{
				// A null ApplicationVersion makes ToString throw inside the try block, so the
				// factory is aborted and the exception reaches the caller.
				channel.NovaApplicationStarted(context.ApplicationName, context.ApplicationVersion.ToString(), context.ApplicationBaseDirectory, uiCultureName, payload);
				remoteChannelFactory.Close();
			}
			catch
			{
				remoteChannelFactory.Abort();
				throw;
			}
		}

		internal string CreateJsonPayload(bool startedAsNovaPlugin)
		{
			// Wraps the single flag so the legacy payload is still a JSON object.
			var payload = new StartedAsNovaPluginContainer<bool>(startedAsNovaPlugin);

			return Newtonsoft.Json.JsonConvert.SerializeObject(payload);
		}

		internal string CreateJsonPayload(ConnectCenterNotificationContext context)
		{
			// Fields marked JsonIgnore are left out, and unset nullable flags are written as null.
			return Newtonsoft.Json.JsonConvert.SerializeObject(context);
		}
	}

}
