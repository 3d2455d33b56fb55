using System;

using System.Diagnostics.CodeAnalysis;

using System.Globalization;

using System.Linq;

using Welnodor.WebPortalClient.KeyProviders;

using Newtonsoft.Json;



namespace Welnodor.WebPortalClient.Api.WebPortal.Messages

{

	/// <summary>

	/// 	Every message to and from the DWP is contained in an envelope.

	/// 	This can be used to transmit the message via websockets or on the JS bridge.

	/// 	You can even use our client's "json->compressed->encrypted->base64" output directly.

	/// 	The generic version of the envelope is further down this file, this needs to be used when transferring.

	/// 	JS API Version: (present with 4.0.0)

	/// </summary>

	[SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]

	[SuppressMessage("ReSharper", "UnusedMember.Global")]

	public abstract class MessageEnvelope

	{

		internal MessageEnvelope()

		{

			MessageVersion = 1u;

			MessageCreationTimeUtc = DateTime.UtcNow;

		}



		[JsonProperty("version", Order = 1)]

		public uint MessageVersion { get; set; }



		[JsonProperty("creationTime", Order = 2)]

		public string? MessageCreationTimeUtcString =>

			MessageCreationTimeUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);



		[JsonIgnore]

		public DateTime MessageCreationTimeUtc { get; protected set; }



		public static MessageEnvelope<T> Create<T>(T message)

		{

			return new MessageEnvelope<T>(message);

		}

	}



	/// <summary>

	/// 	This <see cref="MessageEnvelope{T}"/> should be used when transferring

	/// 	(you can still use it for protocol versioning, if desired)

	/// </summary>

	/// <typeparam name="T">The type of message that must have a valid type annotation</typeparam>

	public class MessageEnvelope<T> : MessageEnvelope

	{

		// ReSharper disable once MemberCanBePrivate.Global

		internal MessageEnvelope(T message)

		{

			if (message == null) throw new ArgumentNullException();

			Message = message;

		}



		[JsonProperty("type", Order = 3)]

#pragma warning disable U2U1005 // Return types and parameters of public methods must not allow null

		public string? MessageType

		{

			get

			{

				var type = typeof(T);

				var jsonObjAttributes = type.GetCustomAttributes(typeof(JsonObjectAttribute), true);

				if ((jsonObjAttributes?.Length ?? 0) > 0 && jsonObjAttributes != null)

				{

#pragma warning disable U2U1006

					return ((JsonObjectAttribute) jsonObjAttributes.First()).Id;

#pragma warning restore U2U1006

				}



				throw new InvalidOperationException(

					$"type {type.FullName} does not have [JsonObject] attribute set.");

			}

		}



		[JsonProperty("data", Order = 4)]

		public T Message { get; private set; }



#pragma warning restore U2U1005 // Return types and parameters of public methods must not allow null

	}



	public static class MessageEnvelopeExtensions

	{

		public static string JsonifyCompressEncryptAndTransformToBase64<T>(this MessageEnvelope<T> message,

			AppInfoMessageKey appInfoMessageKey)

		{

			return JsonifyCompressEncryptAndTransformToBase64(message, appInfoMessageKey.SenderPrivateKey,

				appInfoMessageKey.RecipientPublicKey);

		}



		public static string JsonifyCompressEncryptAndTransformToBase64<T>(this MessageEnvelope<T> message,

			DentalConfig.Crypto.ECKey myPrivate, DentalConfig.Crypto.ECKey recipientPublic)

		{

			var json = JsonConvert.SerializeObject(message);



			var plaintextForCompression = System.Text.Encoding.UTF8.GetBytes(json);

			var plaintext = DentalConfig.Compression.Compressor.CompressBytes(plaintextForCompression);



			var iv = DentalConfig.Crypto.ECDHCrypto.CreateIVFromDateTime(message.MessageCreationTimeUtc);



			var cipher = DentalConfig.Crypto.ECDHCrypto.Create(myPrivate)

				.WithRemoteKey(recipientPublic)

				.Encrypt(plaintext, iv);

			return Convert.ToBase64String(cipher);

		}

	}

}
