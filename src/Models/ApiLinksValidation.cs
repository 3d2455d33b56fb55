/*
 * Checks a links dictionary against a base64 signature. The links are rebuilt into one canonical
 * JSON-style string sorted by key, encoded as UTF-8, and passed with the decoded signature to
 * SignedDataValidation. The outcome is computed once in the constructor and kept in Succeeded, and
 * EnsureSucceeded turns a failed outcome into a ValidationException.
 */
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Internal;
using Welnodor.WebPortalClient.KeyProviders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Welnodor.WebPortalClient.Models
{
    internal sealed class ApiLinksValidation
    {
        public ApiLinksValidation(IDictionary<string, string> links, string signatureAsString, IKeyProvider keyProvider)
        {
            // No links: nothing to validate.
            if (links == null)
            {
                Succeeded = true;
                return;
            }

            // Links without a signature cannot be verified.
            if (string.IsNullOrEmpty(signatureAsString))
            {
                Succeeded = false;
                return;
            }

            // A signature that is not valid base64 makes Convert.FromBase64String throw
            // FormatException, so the constructor throws instead of setting Succeeded to false.
            var signature = Convert.FromBase64String(signatureAsString);

            var linksAsString = ToSortedJsonString(links);
            var data = Encoding.UTF8.GetBytes(linksAsString);

            var validation = new SignedDataValidation(keyProvider, SignedDataValidation.DefaultAlgorithms);
            Succeeded = validation.Verify(data, signature);
        }


        public bool Succeeded { get; }


        public void EnsureSucceeded()
        {
            if (Succeeded)
            {
                return;
            }

            throw new ValidationException("The signature validation for api links failed.");
        }


        private static string ToSortedJsonString(IDictionary<string, string> dictionary)
        {
            // sort
            var sortedDict = new SortedDictionary<string, string>(dictionary);

            // same format as newtonsoft json dictionary serialization (i.e. key and value in double quotes, comma separated, no spaces) - this is critical
            string str = string.Join(",", sortedDict.Select(tuple => $"\"{tuple.Key}\":\"{tuple.Value}\""));

            // For links {b: 2, a: 1} this returns {"a":"1","b":"2"}; the doubled braces in the
            // interpolated string produce the literal outer braces.
            return $"{{{str}}}";
        }
    }
}
