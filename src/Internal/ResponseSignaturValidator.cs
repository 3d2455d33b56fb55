/*
 * Checks that an HTTP response carries a valid signature over the request and response. Verify
 * reads the x-signature header and splits it on colons into version, timestamp, nonce, signature
 * and key id, validating each part. It then rebuilds the signed bytes and passes them, with the
 * decoded signature, to a SignedDataValidation built from the key provider. Header and signature
 * failures surface as InvalidSignatureException, while a null request or response throws
 * ArgumentNullException.
 */
namespace Welnodor.WebPortalClient.Internal
{
    using Welnodor.WebPortalClient.Api;
    using Welnodor.WebPortalClient.Exceptions;
    using Welnodor.WebPortalClient.KeyProviders;
    using System;
    using System.Linq;
    using System.Net.Http;
    using System.Text;

    internal class ResponseSignaturValidator : IResponseSignaturValidator
    {
        private static readonly int VERSION = 1;
        private readonly static string SIGNATURE_HEADER_NAME = "x-signature";
        private readonly static char SIGNATURE_HEADER_SEPARATOR = ':';

        private readonly IKeyProvider _keyProvider;

        private readonly SignedDataValidation _validator;

        public ResponseSignaturValidator(IKeyProvider keyProvider)
        {
            _keyProvider = keyProvider ?? throw new ArgumentNullException(nameof(keyProvider));
            _validator = new SignedDataValidation(_keyProvider, SignedDataValidation.DefaultAlgorithms);
        }

        /// <summary>
        /// The one header version this validator accepts; any other version is rejected in Verify.
        /// </summary>
        public int SignatureVersion
        {
            get { return VERSION; }
        }

        public void Verify(Request request, HttpResponseMessage response)
        {
            // With no body given, the response payload is left out of the signed data entirely.
            this.Verify(request, response, null);
        }

        public void Verify(Request request, HttpResponseMessage response, byte[] responseBody)
        {
            if (request is null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (response is null)
            {
                throw new ArgumentNullException(nameof(response));
            }

            if (!response.Headers.TryGetValues(SIGNATURE_HEADER_NAME, out var header) || header is null)
            {
                throw new InvalidSignatureException("Missing signature header");
            }

            // Only the first x-signature value is used when several are present.
            var signatureHeader = header.FirstOrDefault();
            if (string.IsNullOrEmpty(signatureHeader))
            {
                throw new InvalidSignatureException("Missing signature header");
            }

            // Empty parts are removed, so a doubled colon shifts later fields. At least five
            // non-empty parts are required, and any beyond the fifth are ignored.
            var parts = signatureHeader.Split(new[] { SIGNATURE_HEADER_SEPARATOR }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 5) // version:timestamp:nonce:signature:kid
            {
                throw new InvalidSignatureException("Invalid signature header format");
            }

            if (!int.TryParse(parts[0], out var version))
            {
                throw new InvalidSignatureException("Invalid signature header format (InvalidVersionFormat)");
            }

            if (VERSION != version)
            {
                throw new InvalidSignatureException($"Incompatible signature version (ExpectedVersion={VERSION}, ActualVersion={version}");
            }

            // The timestamp only has to parse as a number; the signed data uses its original text,
            // exactly as sent.
            if (!long.TryParse(parts[1], out var _))
            {
                throw new InvalidSignatureException("Invalid signature header format (InvalidTimestampFormat)");
            }

            var timestamp = parts[1];

            byte[] nonce;
            try
            {
                nonce = Convert.FromBase64String(parts[2]);
            }
            catch (Exception e)
            {
                throw new InvalidSignatureException("Invalid signature header format (InvalidNonceFormat)", e);
            }

            // The nonce must decode to exactly 16 bytes, which is 24 base64 characters.
            if (nonce is null || nonce.Length != 16)
            {
                throw new InvalidSignatureException("Invalid signature header format (InvalidNonceFormat)");
            }

            byte[] signature;
            try
            {
                signature = Convert.FromBase64String(parts[3]);
            }
            catch (Exception)
            {
                throw new InvalidSignatureException("Invalid signature header format (InvalidSignatureFormat)");
            }

            if (signature is null || signature.Length == 0)
            {
                throw new InvalidSignatureException("Invalid signature header format (InvalidSignatureFormat)");
            }

            // The key id is only checked for presence; it plays no part in the signed data here.
            if (string.IsNullOrEmpty(parts[4]))
            {
                throw new InvalidSignatureException("Invalid signature header format (MissingKid)");
            }

            // The method and the URI as originally written are signed, so the signature covers the
            // request exactly as it was built.
            var signatureData = ComputeSignatureData(timestamp, nonce, request.Method.Method, request.Uri.OriginalString, request.Body, responseBody);
            if (!_validator.Verify(signatureData, signature))
            {
                throw new InvalidSignatureException("Invalid signature");
            }
        }

        /// <summary>
        /// The signed bytes are a plain concatenation, with no separators or lengths, of the UTF-8
        /// timestamp, raw nonce, UTF-8 method and URI, then the request body and response body when
        /// each is non-empty. Example: timestamp "17", a 16-byte nonce, "GET" and "/a" with no
        /// bodies give 2+16+3+2 = 23 bytes.
        /// </summary>
        private byte[] ComputeSignatureData(string timestamp, byte[] nonce, string method, string uri, byte[] requestBody, byte[] responseBody)
        {
            var timestampBytes = Encoding.UTF8.GetBytes(timestamp);
            var methodBytes = Encoding.UTF8.GetBytes(method);
            var uriBytes = Encoding.UTF8.GetBytes(uri);

            var hasRequestBody = requestBody is not null && requestBody.Length != 0;
            var hasResponseBody = responseBody is not null && responseBody.Length != 0;

            byte[] result;

            // The four branches only decide which bodies to include; a null body and an empty one
            // are treated alike.
            if (hasRequestBody && hasResponseBody)
            {
                // Request with optional body, response with payload
                result = Combine(timestampBytes, nonce, methodBytes, uriBytes, requestBody, responseBody);
            }
            else if (!hasRequestBody && hasResponseBody)
            {
                // Request without payload, response with payload
                result = Combine(timestampBytes, nonce, methodBytes, uriBytes, responseBody);
            }
            else if (hasRequestBody && !hasResponseBody)
            {
                // Request with optional body, response without payload
                result = Combine(timestampBytes, nonce, methodBytes, uriBytes, requestBody);
            }
            else
            {
                // Request without payload, response without payload
                result = Combine(timestampBytes, nonce, methodBytes, uriBytes);
            }

            return result;
        }

        private static byte[] Combine(params byte[][] arrays)
        {
            // The total length is summed first so the result is allocated once, then each array is
            // copied in at the running offset.
            var combined = new byte[arrays.Sum(a => a.Length)];
            var offset = 0;
            foreach (var array in arrays)
            {
                Buffer.BlockCopy(array, 0, combined, offset, array.Length);
                offset += array.Length;
            }

            return combined;
        }
    }
}
