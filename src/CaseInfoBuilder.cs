using System;

using Welnodor.WebPortalClient.Models;

namespace Welnodor.WebPortalClient
{
    /// <summary>
    /// Case information builder
    /// </summary>
    public sealed class CaseInfoBuilder
    {
        private Guid? _projectGuid;
        private Guid? _databaseGuid;
        private Guid? _patientGuid;

        private readonly string _importOrderId;
        private readonly string _orderId;

        /// <summary>
        /// Creates a new <see cref="CaseInfoBuilder"/> instance
        /// </summary>
        /// <param name="importOrderId">Imported order id</param>
        /// <param name="orderId">Order id</param>
        public static CaseInfoBuilder NewCaseInfo(string importOrderId, string orderId = null)
        {
            return new CaseInfoBuilder(importOrderId, orderId);
        }

        /// <summary>
        /// Initialize the <see cref="CaseInfo.ProjectGuid"/> property with <paramref name="valueAsString"/>
        /// </summary>
        /// <param name="valueAsString">Project guid as <see langword="string"/></param>
        public CaseInfoBuilder WithProjectGuid(string valueAsString)
        {
            return WithProjectGuid(ParseGuid(valueAsString));
        }
        /// <summary>
        /// Initialize the <see cref="CaseInfo.ProjectGuid"/> property with <paramref name="value"/>
        /// </summary>
        /// <param name="value">Project guid</param>
        public CaseInfoBuilder WithProjectGuid(Guid? value)
        {
            _projectGuid = value;
            return this;
        }
        /// <summary>
        /// Initialize the <see cref="CaseInfo.DatabaseGuid"/> property with <paramref name="valueAsString"/>
        /// </summary>
        /// <param name="valueAsString">Database guid as <see langword="string"/></param>
        public CaseInfoBuilder WithDatabaseGuid(string valueAsString)
        {
            return WithDatabaseGuid(ParseGuid(valueAsString));
        }
        /// <summary>
        /// Initialize the <see cref="CaseInfo.DatabaseGuid"/> property with <paramref name="value"/>
        /// </summary>
        /// <param name="value">Database guid</param>
        public CaseInfoBuilder WithDatabaseGuid(Guid? value)
        {
            _databaseGuid = value;
            return this;
        }
        /// <summary>
        /// Initialize the <see cref="CaseInfo.PatientGuid"/> property with <paramref name="valueAsString"/>
        /// </summary>
        /// <param name="valueAsString">Patient guid as <see langword="string"/></param>
        public CaseInfoBuilder WithPatientGuid(string valueAsString)
        {
            return WithPatientGuid(ParseGuid(valueAsString));
        }
        /// <summary>
        /// Initialize the <see cref="CaseInfo.PatientGuid"/> property with <paramref name="value"/>
        /// </summary>
        /// <param name="value">Patient guid</param>
        public CaseInfoBuilder WithPatientGuid(Guid? value)
        {
            _patientGuid = value;
            return this;
        }

        /// <summary>
        /// Builds the <see cref="CaseInfo"/> instance created
        /// </summary>
        /// <returns><see cref="CaseInfo"/></returns>
        public CaseInfo Create()
        {
            // Create can be called repeatedly. Each call returns a new CaseInfo built from the
            // builder's current values.
            return new CaseInfo
            {
                DatabaseGuid = _databaseGuid,
                PatientGuid = _patientGuid,
                ImportedOrderId = _importOrderId,
                OrderId = _orderId,
                ProjectGuid = _projectGuid,
            };
        }

        private CaseInfoBuilder(string importOrderId, string orderId = null)
        {
            _importOrderId = importOrderId;
            // An empty orderId counts as absent. In that case the id is taken from importOrderId.
            _orderId = string.IsNullOrEmpty(orderId) ? ParseOrderIdFromImportOrderId(importOrderId) : orderId;
        }

        private static string ParseOrderIdFromImportOrderId(string importOrderId)
        {
            if (importOrderId is null)
            {
                return null;
            }

            // Only the first '@' splits the string. For example, "a@b@c" gives "b@c".
            int indexOfAtSymbol = importOrderId.IndexOf('@');

            // No '@', or an '@' as the last character (for example "abc@"), gives null. "abc@123"
            // gives "123".
            if (indexOfAtSymbol < 0 || indexOfAtSymbol + 1 >= importOrderId.Length)
            {
                return null;
            }

            return importOrderId.Substring(indexOfAtSymbol + 1);
        }

        private static Guid? ParseGuid(string value)
        {
            // Null, empty or unparsable input becomes null. Passing such a string therefore clears
            // a guid set earlier instead of throwing.
            return (!string.IsNullOrEmpty(value) && Guid.TryParse(value, out Guid parsedValue)) ? parsedValue : null;
        }
    }
}
