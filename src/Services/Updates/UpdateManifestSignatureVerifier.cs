using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ObneBex.Services.Updates
{
    /// <summary>
    /// Verifies the detached signature on the signed update manifest and pins the
    /// trusted public key(s).
    ///
    /// Every manifest (version, package SHA-256 and download URL) is RSA-SHA256 signed
    /// and the client refuses any manifest whose signature does not verify against a
    /// public key compiled into the client.
    ///
    /// Key design:
    ///   - Only the public key is embedded, as an XML RSA public material string
    ///     (<RSAKeyValue>Modulus+Exponent).
    ///   - The payload is a fixed, deterministic, line-oriented canonical string; no JSON
    ///     re-serialization is involved at verification time, which removes a whole class
    ///     of "valid JSON, different bytes" ambiguities.
    /// </summary>
    internal static class UpdateManifestSignatureVerifier
    {
        /// <summary>
        /// Matched ordinally against the manifest's declared algorithm and also written into the
        /// signed payload, so changing this string invalidates every existing signature.
        /// </summary>
        private const string ExpectedAlgorithm = "RSA-SHA256";
        /// <summary>
        /// Any other schema number is refused outright, so a new manifest layout needs both this
        /// constant and BuildCanonicalPayload changed together.
        /// </summary>
        private const int CurrentSchemaVersion = 3;

        /// <summary>
        /// Validates the manifest signature. Throws a typed exception (never logs the
        /// signature blob itself; logs only the recognized key id) on any failure.
        /// </summary>
        internal static void Verify(ClientUpdateManifest manifest)
        {
            if (manifest == null)
            {
                throw new ArgumentNullException("manifest");
            }

            // ---- proof-backed schema gate ------------------------------------------------
            // Reject anything we do not explicitly understand.
            if (manifest.SchemaVersion != CurrentSchemaVersion)
            {
                throw new InvalidDataException("The update manifest schema is not supported.");
            }

            // ---- proof-backed algorithm gate ---------------------------------------------
            // Reject absent, default, lower-case, prefixed or otherwise non-canonical
            // algorithm declarations. Verification also always uses SHA-256 below.
            if (!string.Equals(manifest.SignatureAlgorithm, ExpectedAlgorithm, StringComparison.Ordinal))
            {
                throw new InvalidDataException("The update manifest signature algorithm is invalid.");
            }

            // ---- proof-backed signature presence / shape ---------------------------------
            if (string.IsNullOrWhiteSpace(manifest.Signature) || manifest.Signature.Length > 2048)
            {
                throw new InvalidDataException("The update manifest signature is missing or invalid.");
            }

            // ---- key-id allow-list + revocation check ------------------------------------
            string keyId = NormalizeKeyId(manifest.SigningKeyId);
            // Revocation is checked before the trust lookup, so a revoked id is refused even if it
            // still has key material.
            if (UpdateManifestSigningKeyRing.IsRevoked(keyId))
            {
                throw new InvalidDataException("The update manifest was signed by a revoked key.");
            }

            string publicKeyXml;
            if (!UpdateManifestSigningKeyRing.TryGetTrustedPublicKey(keyId, out publicKeyXml))
            {
                throw new InvalidDataException("The update manifest signing key is not trusted.");
            }

            // Belt-and-suspenders: refuse a placeholder/empty key even if the key id happens
            // to match. If production signing has not been configured with a real key, the
            // verifier must FAIL CLOSED rather than pass with a key that signs nothing.
            if (string.IsNullOrWhiteSpace(publicKeyXml)
                || publicKeyXml.IndexOf("CONFIGURE_PRODUCTION_UPDATE_SIGNING_KEY", StringComparison.Ordinal) >= 0)
            {
                throw new InvalidDataException("Production update signing is not configured.");
            }

            byte[] signatureBytes;
            try
            {
                signatureBytes = Convert.FromBase64String(manifest.Signature.Trim());
            }
            catch (FormatException exception)
            {
                throw new InvalidDataException("The update manifest signature encoding is invalid.", exception);
            }

            // The payload is rebuilt from the parsed fields rather than taken from the received
            // bytes, so the signer must produce exactly this canonical form.
            byte[] payloadBytes = Encoding.UTF8.GetBytes(BuildCanonicalPayload(manifest));

            try
            {
                // PersistKeyInCsp is turned off before the key is imported so the public key is
                // not left in a machine key container.
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(publicKeyXml);

                    // The hash is fixed to SHA-256 here regardless of what the manifest declares.
                    bool verified = rsa.VerifyData(
                        payloadBytes,
                        CryptoConfig.MapNameToOID("SHA256"),
                        signatureBytes);

                    // Throwing inside the try is fine because InvalidDataException is not caught
                    // by the CryptographicException handler below.
                    if (!verified)
                    {
                        throw new InvalidDataException("The update manifest signature is not trusted.");
                    }
                }
            }
            catch (CryptographicException exception)
            {
                throw new InvalidDataException("The update manifest signature could not be verified.", exception);
            }

            AppLogger.Info("Update manifest signature accepted. KeyId=" + keyId + ".");
        }

        /// <summary>
        /// Deterministic, line-oriented canonical representation of every manifest field
        /// the client relies on for safety decisions. Signer and verifier both build this
        /// exact byte sequence. Adding/reordering fields requires a coordinated client +
        /// signing-tool change and a schema bump.
        /// </summary>
        internal static string BuildCanonicalPayload(ClientUpdateManifest manifest)
        {
            StringBuilder builder = new StringBuilder(1024);
            // Field order and names are part of the signed bytes; for example the first line is
            // always "schemaVersion=3\n".
            AppendNumber(builder, "schemaVersion", manifest.SchemaVersion);
            AppendText(builder, "signingKeyId", NormalizeKeyId(manifest.SigningKeyId));
            AppendText(builder, "version", manifest.Version);
            AppendText(builder, "title", manifest.Title);
            // Any Required value other than false, null included, is signed as 1.
            AppendNumber(builder, "required", manifest.Required != false ? 1L : 0L);
            AppendText(builder, "downloadUrl", manifest.DownloadUrl);
            AppendText(builder, "installerFileName", manifest.InstallerFileName);
            AppendNumber(builder, "packageSizeBytes", manifest.PackageSizeBytes);
            // The hash is trimmed and upper-cased before signing, so "ab12 " and "AB12" produce
            // the same payload line.
            AppendText(builder, "packageSha256", manifest.PackageSha256 == null
                ? string.Empty
                : manifest.PackageSha256.Trim().ToUpperInvariant());
            AppendText(builder, "releaseNotes", manifest.ReleaseNotes);
            // The algorithm is bound into the signed payload so it cannot be relabelled.
            AppendText(builder, "signatureAlgorithm", ExpectedAlgorithm);
            return builder.ToString();
        }

        /// <summary>
        /// Throws instead of returning empty, which makes a missing or malformed key id fail both
        /// verification and payload building.
        /// </summary>
        private static string NormalizeKeyId(string keyId)
        {
            string normalized = keyId == null ? string.Empty : keyId.Trim();
            if (normalized.Length < 3 || normalized.Length > 80)
            {
                throw new InvalidDataException("The update manifest signing-key identifier is invalid.");
            }

            foreach (char value in normalized)
            {
                // char.IsLetterOrDigit accepts non-ASCII letters too, so the allowed set is wider
                // than plain ASCII.
                bool allowed = char.IsLetterOrDigit(value) || value == '-' || value == '_' || value == '.';
                if (!allowed)
                {
                    throw new InvalidDataException("The update manifest signing-key identifier is invalid.");
                }
            }

            return normalized;
        }

        private static void AppendText(StringBuilder builder, string name, string value)
        {
            // Base64 avoids any delimiter/escaping ambiguity while keeping the payload text.
            string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));
            // Null and empty values both encode as "name=\n"; the two are not distinguished in the
            // signed payload.
            builder.Append(name).Append('=').Append(encoded).Append('\n');
        }

        private static void AppendNumber(StringBuilder builder, string name, long value)
        {
            builder.Append(name).Append('=')
                .Append(value.ToString(CultureInfo.InvariantCulture))
                .Append('\n');
        }
    }
}
