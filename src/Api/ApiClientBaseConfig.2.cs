/*
 * Holds the request timeout and retry count for API clients; Validate rejects a negative
 * MaxRetries with a configuration exception and leaves RequestTimeout unchecked.
 */
using System;
using Welnodor.WebPortalClient.Exceptions;
namespace Welnodor.WebPortalClient.Api
{
    public class ApiClientBaseConfig
    {
        public TimeSpan RequestTimeout { get; set; }

        public int MaxRetries { get; set; }

        public virtual void Validate()
        {
            if (this.MaxRetries < 0)
            {
                throw new WebPortalClientConfigurationException($"{nameof(MaxRetries)} must be greater or equal to zero.", null);
            }
        }
    }
}
