/*
 * User profile record tied to an account, with name, title, e-mail, preferred language and enabled
 * flag, plus a helper that builds the display name.
 */
using System;

namespace Welnodor.WebPortalClient.Models
{
    public class UserDetails
    {
        public long Id { get; set; }

        public long AccountId { get; set; }

        public ApiVersion ApiVersion { get; set; }

        public DateTimeOffset? LastModified { get; set; }

        public long ExternalUserId { get; set; }

        public string Title { get; set; }

        public string UserType { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string EMailAddress { get; set; }

        public string PreferredLanguage { get; set; }

        public bool IsEnabled { get; set; }

        /// <summary>
        /// Returns an empty string unless both first and last name are non-empty, so a first name
        /// alone gives no partial name.
        /// </summary>
        public string GetFullName()
        {
            if (string.IsNullOrEmpty(FirstName) || string.IsNullOrEmpty(LastName))
            {
                return "";
            }

            return $"{FirstName} {LastName}";
        }
    }
}
