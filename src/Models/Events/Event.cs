/*
 * Defines events serialized to JSON with Newtonsoft.Json. Each carries a client id, an event type
 * and a timestamp, and the license events add the user account and license key. Each concrete
 * event overrides Accept and hands itself to a visitor, so the chosen Visit overload matches its
 * own class and callers can act per event type without casts. The license events offer one
 * constructor that stamps the current UTC time and a JSON constructor that takes a stored
 * timestamp back.
 */
using System;
using Newtonsoft.Json;

namespace Welnodor.WebPortalClient.Models.Events
{
    /// <summary>
    /// OptIn serialization writes and reads only members marked JsonProperty, so a new property
    /// stays out of the JSON until it is tagged.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal abstract class Event
    {
        /// <summary>
        /// New events take the current UTC time. The overload with a timestamp keeps an existing
        /// one.
        /// </summary>
        protected Event(long clientId, EventType eventType)
            : this(clientId, eventType, DateTimeOffset.UtcNow)
        {
        }

        protected Event(long clientId, EventType eventType, DateTimeOffset timestamp)
        {
            ClientId = clientId;
            EventType = eventType;
            Timestamp = timestamp;
        }

        #region Properties

        [JsonProperty("clientId")]
        public long ClientId { get; }

        [JsonProperty("eventType")]
        public EventType EventType { get; }

        [JsonProperty("timestamp")]
        public DateTimeOffset Timestamp { get; }

        #endregion

        #region Visitor

        /// <summary>
        /// Each concrete subclass overrides this with visitor.Visit(this, state), so the
        /// compile-time type of this picks the matching Visit overload.
        /// </summary>
        public abstract TResult Accept<TState, TResult>(IEventVisitor<TState, TResult> visitor, TState state);

        #endregion
    }

    /// <summary>
    /// Unlike the other concrete events, this class is not sealed.
    /// </summary>
    internal class SoftwareLicenseCheckRequiredEvent : SoftwareLicenseEvent
    {
        public SoftwareLicenseCheckRequiredEvent(long clientId, long accountId, string licenseKey, string licenseToken,
            bool hasDynamicLicense, LicenseTokenValidationResult validationResult, SoftwareLicenseCheckRequiredTrigger triggeredBy)
            : base(clientId, accountId, licenseKey, EventType.SoftwareLicenseCheckRequired)
        {
            LicenseToken = licenseToken;
            HasDynamicLicense = hasDynamicLicense;
            ValidationResult = validationResult;
            TriggeredBy = triggeredBy;
        }

        /// <summary>
        /// Newtonsoft.Json fills these parameters by matching their names to the JSON property
        /// names. accountId does not match userAccountId, so that value reaches the public
        /// UserAccountId setter after construction. The event type comes from the class, not from
        /// the JSON.
        /// </summary>
        [JsonConstructor]
        public SoftwareLicenseCheckRequiredEvent(long clientId, long accountId, string licenseKey, string licenseToken,
            bool hasDynamicLicense, LicenseTokenValidationResult validationResult, SoftwareLicenseCheckRequiredTrigger triggeredBy, DateTimeOffset timestamp)
            : base(clientId, accountId, licenseKey, EventType.SoftwareLicenseCheckRequired, timestamp)
        {
            LicenseToken = licenseToken;
            HasDynamicLicense = hasDynamicLicense;
            ValidationResult = validationResult;
            TriggeredBy = triggeredBy;
        }

        #region Properties

        [JsonProperty("licenseToken")]
        public string LicenseToken { get; set; }

        [JsonProperty("hasDynamicLicense")]
        public bool HasDynamicLicense { get; set; }

        [JsonProperty("validationResult")]
        public LicenseTokenValidationResult ValidationResult { get; set; }

        [JsonProperty("triggeredBy")]
        public SoftwareLicenseCheckRequiredTrigger TriggeredBy { get; set; }

        #endregion

        /// <summary>
        /// Passes this as SoftwareLicenseCheckRequiredEvent, so the visitor's overload for that
        /// type runs.
        /// </summary>
        public override TResult Accept<TState, TResult>(IEventVisitor<TState, TResult> visitor, TState state)
        {
            return visitor.Visit(this, state);
        }
    }

    /// <summary>
    /// Adds the user account and license key shared by the license events. It is abstract and
    /// leaves Accept to each concrete event.
    /// </summary>
    internal abstract class SoftwareLicenseEvent : Event
    {
        /// <summary>
        /// The accountId parameter fills UserAccountId.
        /// </summary>
        protected SoftwareLicenseEvent(long clientId, long accountId, string licenseKey, EventType eventType)
            : base(clientId, eventType)
        {
            UserAccountId = accountId;
            LicenseKey = licenseKey;
        }

        protected SoftwareLicenseEvent(long clientId, long accountId, string licenseKey, EventType eventType, DateTimeOffset timestamp)
            : base(clientId, eventType, timestamp)
        {
            UserAccountId = accountId;
            LicenseKey = licenseKey;
        }

        #region Properties

        [JsonProperty("userAccountId")]
        public long UserAccountId { get; set; }

        [JsonProperty("licenseKey")]
        public string LicenseKey { get; set; }

        #endregion
    }

    internal sealed class SoftwareLicenseTokenCreatedEvent : SoftwareLicenseEvent
    {
        public SoftwareLicenseTokenCreatedEvent(long clientId, long accountId, string licenseKey, string licenseToken)
            : base(clientId, accountId, licenseKey, EventType.SoftwareLicenseTokenCreated)
        {
            LicenseToken = licenseToken;
        }

        /// <summary>
        /// The same name matching applies here: clientId, licenseKey, licenseToken and timestamp
        /// map to JSON properties, while the account id reaches UserAccountId through its setter.
        /// </summary>
        [JsonConstructor]
        public SoftwareLicenseTokenCreatedEvent(long clientId, long accountId, string licenseKey, string licenseToken, DateTimeOffset timestamp)
            : base(clientId, accountId, licenseKey, EventType.SoftwareLicenseTokenCreated, timestamp)
        {
            LicenseToken = licenseToken;
        }

        #region Properties

        [JsonProperty("licenseToken")]
        public string LicenseToken { get; set; }

        #endregion

        public override TResult Accept<TState, TResult>(IEventVisitor<TState, TResult> visitor, TState state)
        {
            return visitor.Visit(this, state);
        }
    }

    /// <summary>
    /// Apart from its event type, this has the same shape as the created event.
    /// </summary>
    internal sealed class SoftwareLicenseTokenDownloadedEvent : SoftwareLicenseEvent
    {
        public SoftwareLicenseTokenDownloadedEvent(long clientId, long accountId, string licenseKey, string licenseToken)
            : base(clientId, accountId, licenseKey, EventType.SoftwareLicenseTokenDownloaded)
        {
            LicenseToken = licenseToken;
        }

        [JsonConstructor]
        public SoftwareLicenseTokenDownloadedEvent(long clientId, long accountId, string licenseKey, string licenseToken, DateTimeOffset timestamp)
            : base(clientId, accountId, licenseKey, EventType.SoftwareLicenseTokenDownloaded, timestamp)
        {
            LicenseToken = licenseToken;
        }

        #region Properties

        [JsonProperty("licenseToken")]
        public string LicenseToken { get; set; }

        # endregion

        public override TResult Accept<TState, TResult>(IEventVisitor<TState, TResult> visitor, TState state)
        {
            return visitor.Visit(this, state);
        }
    }

    /// <summary>
    /// Unlike the created, downloaded and upgraded events, this one carries no token string.
    /// </summary>
    internal sealed class SoftwareLicenseTokenRefreshedEvent : SoftwareLicenseEvent
    {
        public SoftwareLicenseTokenRefreshedEvent(long clientId, long accountId, string licenseKey)
            : base(clientId, accountId, licenseKey, EventType.SoftwareLicenseTokenRefreshed)
        {
        }

        [JsonConstructor]
        public SoftwareLicenseTokenRefreshedEvent(long clientId, long accountId, string licenseKey, DateTimeOffset timestamp)
            : base(clientId, accountId, licenseKey, EventType.SoftwareLicenseTokenRefreshed, timestamp)
        {
        }

        public override TResult Accept<TState, TResult>(IEventVisitor<TState, TResult> visitor, TState state)
        {
            return visitor.Visit(this, state);
        }
    }

    internal sealed class SoftwareLicenseTokenUpgradedEvent : SoftwareLicenseEvent
    {
        public SoftwareLicenseTokenUpgradedEvent(long clientId, long accountId, string licenseKey, string licenseToken)
            : base(clientId, accountId, licenseKey, EventType.SoftwareLicenseTokenUpgraded)
        {
            LicenseToken = licenseToken;
        }

        [JsonConstructor]
        public SoftwareLicenseTokenUpgradedEvent(long clientId, long accountId, string licenseKey, string licenseToken, DateTimeOffset timestamp)
            : base(clientId, accountId, licenseKey, EventType.SoftwareLicenseTokenUpgraded, timestamp)
        {
            LicenseToken = licenseToken;
        }

        #region Properties

        [JsonProperty("licenseToken")]
        public string LicenseToken { get; set; }

        #endregion

        public override TResult Accept<TState, TResult>(IEventVisitor<TState, TResult> visitor, TState state)
        {
            return visitor.Visit(this, state);
        }
    }

    /// <summary>
    /// A shared single instance of type Unknown with client id 0, for which visitors get their own
    /// overload.
    /// </summary>
    internal sealed class UnknownEvent : Event
    {
        public override TResult Accept<TState, TResult>(IEventVisitor<TState, TResult> visitor, TState state)
        {
            return visitor.Visit(this, state);
        }

        #region SingletonHelpers

        /// <summary>
        /// Created at type initialization, so its timestamp is the UTC time of that moment and
        /// stays fixed afterward.
        /// </summary>
        public static UnknownEvent Instance { get; } = new UnknownEvent();

        /// <summary>
        /// The private constructor leaves Instance as the only object of this class.
        /// </summary>
        private UnknownEvent() : base(0, EventType.Unknown) { }

        #endregion
    }
}
