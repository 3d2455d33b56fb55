/*
 * Classifies and deserializes incoming JSON messages with Newtonsoft.Json.
 * DetectMessageTypeFromJsonString reads the top-level keys into a dictionary and picks a
 * MessageType from them. Callers then pass the same string to Deserialize with the matching
 * message class.
 */
using System.Collections.Generic;

using Newtonsoft.Json;



namespace Welnodor.WebPortalClient.Api.WebPortal.Messages

{

	/// <summary>

	/// 	Translates incoming messages from the DWP's JS API into .NET objects.

	/// 	JS API Version: 4.0.3

	/// </summary>

	internal static class JsonParser

	{

		public enum MessageType

		{

			Unknown,

			Login,

			Logout,

			Redirect,

			Maintenance,

			ClientConfiguration

		}



		public static MessageType DetectMessageTypeFromJsonString(string json)

		{

			var jsonObject = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);

			if (jsonObject == null) return MessageType.Unknown;



			// The checks run in this order and the first match wins, so an object with both
			// maintenance and redirect keys is Maintenance. Login needs all three of its keys. A
			// null dictionary, as from the JSON text null, gives Unknown.
			if (jsonObject.ContainsKey("maintenance")) return MessageType.Maintenance;

			if (jsonObject.ContainsKey("redirect")) return MessageType.Redirect;

			if (jsonObject.ContainsKey("logout")) return MessageType.Logout;

			if (jsonObject.ContainsKey("username") && jsonObject.ContainsKey("accessToken") &&

				jsonObject.ContainsKey("refreshToken"))

				return MessageType.Login;

			if (jsonObject.ContainsKey("urlWhitelist")) return MessageType.ClientConfiguration;



			return MessageType.Unknown;

		}



		/// <summary>
		/// Returns default(T) when the JSON text is null.
		/// </summary>
		public static T? Deserialize<T>(string json)

		{

			return JsonConvert.DeserializeObject<T>(json);

		}

	}

}
