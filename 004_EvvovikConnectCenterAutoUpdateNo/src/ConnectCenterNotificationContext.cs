/*
 * Carries the facts about one application start to the auto-update service. Only members marked
 * JsonProperty go into the JSON payload; the JsonIgnore members travel as separate call arguments.
 * Each Version property stores its value as text in a private string property, so the JSON holds
 * plain version strings. Because this is a struct, a default instance has every nullable member
 * null.
 */
using Newtonsoft.Json;
using System;
using System.Globalization;

namespace Evvovik.ConnectCenter.AutoUpdate.NotificationController
{
	public struct ConnectCenterNotificationContext
	{
		[JsonIgnore]
		public string ApplicationName { get; set; }

		[JsonIgnore]
		public Version ApplicationVersion { get; set; }

		[JsonIgnore]
		public string ApplicationBaseDirectory { get; set; }

		[JsonIgnore]
		public CultureInfo UiCultureInfo { get; set; }

		[JsonProperty(PropertyName = "IsJapanFlagActive")]
		public bool? IsJapanFlagActive { get; set; }

		[JsonProperty(PropertyName = "RegionISOThreeLettersName")]
		public string RegionIsoThreeLettersName { get; set; }

		[JsonIgnore]
		public Version BlockDbVersion
		{
			// Gives null when nothing was stored; otherwise it parses the stored text, so "2.1.0"
			// comes back as Major 2, Minor 1, Build 0.
			get
			{
				if (_BlockDbVersion != null)
				{
					return new Version(_BlockDbVersion);
				}
				return null;
			}
			set
			{
				_BlockDbVersion = value.ToString();
			}
		}
		/// <summary>
		/// Json.NET writes this private property because the attribute opts it in, under the key
		/// "BlockDBVersion".
		/// </summary>
		[JsonProperty(PropertyName = "BlockDBVersion")]
		private string _BlockDbVersion { get; set; }

		[JsonIgnore]
		public Version ProcessDbVersion
		{
			get
			{
				if (_ProcessDbVersion != null)
				{
					return new Version(_ProcessDbVersion);
				}
				return null;
			}
			set
			{
				_ProcessDbVersion = value.ToString();
			}
		}
		/// <summary>
		/// Written to JSON under the key "ProcessDBVersion"; the public ProcessDbVersion wrapper
		/// itself is ignored.
		/// </summary>
		[JsonProperty(PropertyName = "ProcessDBVersion")]
		private string _ProcessDbVersion { get; set; }

		[JsonIgnore]
		public Version GraphicDriverWhiteListVersion
		{
			get
			{
				if (_GraphicDriverWhiteListVersion != null)
				{
					return new Version(_GraphicDriverWhiteListVersion ?? "");
				}
				return null;
			}
			set
			{
				_GraphicDriverWhiteListVersion = value.ToString();
			}
		}
		/// <summary>
		/// Holds the text of GraphicDriverWhiteListVersion for JSON; it stays null until the setter
		/// runs.
		/// </summary>
		[JsonProperty(PropertyName = "GraphicDriverWhiteListVersion")]
		private string _GraphicDriverWhiteListVersion { get; set; }

		[JsonProperty(PropertyName = "StartedAsNovaPlugin")]
		public bool? StartedAsNovaPlugin { get; set; }

	}
}
