/*
 * Pairs a sender private key with a recipient public key for app info messages, and rejects a null
 * for either one at construction.
 */
namespace Welnodor.WebPortalClient.KeyProviders
{
    using System;
    using DentalConfig.Crypto;

    public sealed class AppInfoMessageKey
    {
        public AppInfoMessageKey(ECKey senderPrivateKey, ECKey recipientPublicKey)
        {
            SenderPrivateKey = senderPrivateKey ?? throw new ArgumentNullException(nameof(senderPrivateKey));
            RecipientPublicKey = recipientPublicKey ?? throw new ArgumentNullException(nameof(recipientPublicKey));
        }

        public ECKey SenderPrivateKey { get; private set; }

        public ECKey RecipientPublicKey { get; private set; }
    }
}
