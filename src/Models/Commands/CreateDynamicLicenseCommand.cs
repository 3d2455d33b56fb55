/*
 * Request to create a dynamic license for an account, identified by product mode, company and
 * order, with an optional forced creation and request timeout. The constructor rejects missing
 * text fields. Equality and hashing use every field except the request timeout, so duplicate
 * requests can be matched.
 */
using System;

namespace Welnodor.WebPortalClient.Models.Commands
{
    public class CreateDynamicLicenseCommand : Command<CreateDynamicLicenseResult>
    {
        public CreateDynamicLicenseCommand(long accountId, string productMode, string companyId, string orderId, bool forceCreate, TimeSpan? requestTimeout)
            : base(CommandTypeId.CreateDynamicLicense)
        {
            // Empty strings are rejected just like null, and both cases throw
            // ArgumentNullException.
            if (string.IsNullOrEmpty(productMode))
            {
                throw new ArgumentNullException("productMode");
            }

            if (string.IsNullOrEmpty(companyId))
            {
                throw new ArgumentNullException("companyId");
            }

            if (string.IsNullOrEmpty(orderId))
            {
                throw new ArgumentNullException("orderId");
            }

            AccountId = accountId;
            ProductMode = productMode;
            CompanyId = companyId;
            OrderId = orderId;
            ForceCreate = forceCreate;
            RequestTimeout = requestTimeout;
        }

        #region Properties

        public long AccountId { get; private set; }

        public string ProductMode { get; private set; }

        public string CompanyId { get; private set; }

        public string OrderId { get; private set; }

        /// <summary>
        /// Unlike the other properties, this one can be changed after construction, and it takes
        /// part in Equals and GetHashCode.
        /// </summary>
        public bool ForceCreate { get; set; }

        public TimeSpan? RequestTimeout { get; private set; }

        #endregion

        #region Overrides

        /// <summary>
        /// Any object that is not a CreateDynamicLicenseCommand becomes null here and compares
        /// unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return Equals(obj as CreateDynamicLicenseCommand);
        }

        #endregion

        #region IEquatable<CreateDynamicLicenseCommand>

        public bool Equals(CreateDynamicLicenseCommand other)
        {
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            if (other == null)
            {
                return false;
            }

            // RequestTimeout is left out, so two requests that differ only in timeout are equal.
            return TypeId == other.TypeId &&
                   AccountId == other.AccountId &&
                   ProductMode == other.ProductMode &&
                   CompanyId == other.CompanyId &&
                   OrderId == other.OrderId &&
                   ForceCreate == other.ForceCreate;
        }

        #endregion

        #region Object overrides

        /// <summary>
        /// Each component multiplies the running value by 23 plus that component's hash, wrapping
        /// on overflow under unchecked. For example, a running 17 with a component hash of 4
        /// becomes 17 × 27 = 459.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;

                hash *= 23 + TypeId.GetHashCode();
                hash *= 23 + AccountId.GetHashCode();

                // The constructor rules out empty text, so for constructed instances these guards
                // always pass.
                if (!string.IsNullOrEmpty(ProductMode))
                {
                    hash *= 23 + ProductMode.GetHashCode();
                }

                if (!string.IsNullOrEmpty(CompanyId))
                {
                    hash *= 23 + CompanyId.GetHashCode();
                }

                if (!string.IsNullOrEmpty(OrderId))
                {
                    hash *= 23 + OrderId.GetHashCode();
                }

                hash *= 23 + ForceCreate.GetHashCode();

                return hash;
            }
        }

        #endregion
    }
}
