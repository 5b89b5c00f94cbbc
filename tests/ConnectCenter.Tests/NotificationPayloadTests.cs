/*
 * Checks the JSON the notification controller builds for its call, both from a full context and
 * from a single flag. From the context, only six properties are kept, under their wire spellings
 * such as BlockDBVersion and RegionISOThreeLettersName. Versions become strings and flags stay
 * booleans.
 */
using Evvovik.ConnectCenter.AutoUpdate.NotificationController;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.Linq;
using Xunit;

namespace ConnectCenter.Tests
{
	/// <summary>
	/// The WCF call itself needs NetNamedPipeBinding, which Mono lacks; these tests check the
	/// payload the controller hands to it.
	/// </summary>
	public class NotificationPayloadTests
	{
		[Fact]
		public void ContextPayloadCarriesOnlyTheWireNames()
		{
			// The factory result is cast to the concrete controller type to reach
			// CreateJsonPayload.
			var controller = (ConnectCenterNotificationController)ConnectCenterNotificationHelperFactory.Create();
			var context = new ConnectCenterNotificationContext
			{
				ApplicationName = "BranoTor",
				ApplicationVersion = new Version(1, 2, 3, 4),
				ApplicationBaseDirectory = "base",
				UiCultureInfo = new CultureInfo("de-DE"),
				IsJapanFlagActive = false,
				RegionIsoThreeLettersName = "DEU",
				BlockDbVersion = new Version(1, 2, 3),
				ProcessDbVersion = new Version(4, 5),
				GraphicDriverWhiteListVersion = new Version(6, 7, 8, 9),
				StartedAsNovaPlugin = true,
			};

			var payload = JObject.Parse(controller.CreateJsonPayload(context));

			// Ordinal sorting makes the check independent of property order. It also proves that
			// name, application version, base directory and UI culture are left out.
			Assert.Equal(
				new[] { "BlockDBVersion", "GraphicDriverWhiteListVersion", "IsJapanFlagActive", "ProcessDBVersion", "RegionISOThreeLettersName", "StartedAsNovaPlugin" },
				payload.Properties().Select(p => p.Name).OrderBy(n => n, StringComparer.Ordinal));
			Assert.False((bool)payload["IsJapanFlagActive"]);
			Assert.Equal("DEU", (string)payload["RegionISOThreeLettersName"]);
			// Each Version is written as its ToString text with only the parts given, so new
			// Version(4, 5) becomes 4.5, not 4.5.0.0.
			Assert.Equal(JTokenType.String, payload["BlockDBVersion"].Type);
			Assert.Equal("1.2.3", (string)payload["BlockDBVersion"]);
			Assert.Equal("4.5", (string)payload["ProcessDBVersion"]);
			Assert.Equal("6.7.8.9", (string)payload["GraphicDriverWhiteListVersion"]);
			Assert.True((bool)payload["StartedAsNovaPlugin"]);
		}

		[Fact]
		public void LegacyPayloadCarriesThePluginFlag()
		{
			var controller = (ConnectCenterNotificationController)ConnectCenterNotificationHelperFactory.Create();

			// The bool overload yields an object with exactly one property.
			var payload = JObject.Parse(controller.CreateJsonPayload(true));

			Assert.Equal("StartedAsNovaPlugin", payload.Properties().Single().Name);
			Assert.True((bool)payload["StartedAsNovaPlugin"]);
		}
	}
}
