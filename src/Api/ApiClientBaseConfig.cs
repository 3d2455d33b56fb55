/*
 * Holds client request settings; Validate rejects a negative MaxRetries with a configuration
 * exception, and derived classes can override it to add their own checks.
 */
using System;
using Welnodor.WebPortalClient.Exceptions;
using Welnodor.WebPortalClient.Internal;
using JetBrains.Annotations;

namespace Welnodor.WebPortalClient.Api
{
	public class ApiClientBaseConfig
	{
		public TimeSpan RequestTimeout { get; set; }
		public int MaxRetries { get; set; }

		public virtual void Validate()
		{
			if (MaxRetries < 0)
			{
				throw new WebPortalClientConfigurationException($"{nameof(MaxRetries)} must be greater or equal to zero.", null);
			}
		}
	}
}
