// Stand-in for the message class StartedAsNovaPluginContainer<T> (version 1) of the outside
// contract assembly Evvovik.ConnectCenter.AutoUpdate.InterfacesNova: the payload of the legacy
// start notification, which carries only the plugin flag.
using Newtonsoft.Json;

namespace Evvovik.ConnectCenter.AutoUpdate.InterfacesNova.Messages.V1
{
	public class StartedAsNovaPluginContainer<T>
	{
		public StartedAsNovaPluginContainer(T value)
		{
			Value = value;
		}

		[JsonProperty(PropertyName = PayloadPropertyNames.StartedAsNovaPlugin)]
		public T Value { get; }
	}
}
