using System;

namespace ObneBex.Services.Updates
{
    /// <summary>
    /// Hard-pinned public keys trusted to sign the client update manifest.
    ///
    /// The trust root lives here in the client; only public key material is held, the
    /// private signing key is never part of the client.
    /// </summary>
    internal static class UpdateManifestSigningKeyRing
    {
        // Current production release-update signing key. Rotation: add the new key under
        // a NEW id, sign releases with it, then mark the retired id as revoked in
        // IsRevoked so leaked material can no longer authorize updates.
        internal const string CurrentKeyId = "rcz-update-primary-2026";

        /// <summary>
        /// Returns the trusted RSA public key for a key id, or false when the id is not
        /// recognized (which the verifier treats as an untrusted/forged manifest).
        /// </summary>
        internal static bool TryGetTrustedPublicKey(string keyId, out string publicKeyXml)
        {
            // The out value is always null unless the id matches exactly.
            publicKeyXml = null;

            if (string.IsNullOrWhiteSpace(keyId))
            {
                return false;
            }

            // Comparison is ordinal and case-sensitive after trimming, so a different letter case
            // counts as unknown.
            string normalizedKeyId = keyId.Trim();
            if (string.Equals(normalizedKeyId, CurrentKeyId, StringComparison.Ordinal))
            {
                // The current trusted public key in XML form; replacing it invalidates every
                // manifest signed under this id.
                publicKeyXml = "<RSAKeyValue><Modulus>vh+RbnXE5eP3gUrzfAXnxwTEt3JmUh1lKIWGxt8+z55tetenlQq1YWfVu2tMqEZy+QCevd/FGbn5uCo4igfjQKiWkWVCV8lR4JU23JyJS6fUkAb75PM+JK24dQmYj/spnHUaUvIEzju7L7nQJ6Max3o5zpz1jg1+LSq/dqmXrigtVIuI0P3oorA/lYlGLP7RuTM/EU6+3ceRrFAu55dZL2jJQMxUP3f0u9UdSbOF7aIYTeNfBn7K9+UmVzvtxWxtXDquPQH2pLTuk176+NAxVPXqq2NtTAO0kThE/XEj7Jmlh9InXt6MQA1MB9FILVZqxQQiMLkN9A/PoLE9YFNN8oooIQbDPbAjLYf5yi2zqrmJcVaMDIy/kaFZs91nB/WDkUuWwruu8ub6/nGlMYIeCJ5HuEO9rNSzZOBqtfXXh0KbQ+Z1HrfIwoNWMcs984ram/9w2MGEdIWijjamod3/UEzHoLRIojvAFCZY/OBcMHkalCUaXYyF7fqexUKgFIfl</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
                return true;
            }

            // Unknown key id => reject (forged or retired key).
            return false;
        }

        /// <summary>
        /// Key ids that were once trusted but are now explicitly distrusted. Keeping this
        /// as an explicit check (rather than just deleting an entry from the trust table)
        /// makes revocation intent reviewable in source control.
        /// </summary>
        internal static bool IsRevoked(string keyId)
        {
            // A blank id counts as revoked, so Verify refuses it at this point even when called
            // with unnormalized input.
            if (string.IsNullOrWhiteSpace(keyId))
            {
                return true;
            }

            // No trusted keys have been retired yet.
            return false;
        }
    }
}
