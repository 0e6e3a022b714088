/*
 * Checks the update-manifest signature verifier without any real signature. A baseline manifest
 * passes every field gate but carries an all-zero signature, so it is refused as not trusted.
 * Changing one field at a time shows that the schema, algorithm, key-id and signature-encoding
 * gates each refuse with their own message. The canonical payload is shown to ignore case and
 * surrounding space in the hash but to change with the version.
 */
using System;
using System.IO;
using ObneBex.Services.Updates;
using Xunit;

namespace ObneBex.Tests
{
    public class UpdateManifestTests
    {
        /// <summary>
        /// Each field is valid on its own, so only the all-zero signature bytes fail verification.
        /// </summary>
        private static ClientUpdateManifest Manifest()
        {
            return new ClientUpdateManifest
            {
                SchemaVersion = 3,
                Version = "9.0.0",
                Title = "Update",
                DownloadUrl = "https://127.0.0.1/setup.exe",
                InstallerFileName = "setup.exe",
                PackageSizeBytes = 1024,
                PackageSha256 = new string('A', 64),
                SigningKeyId = UpdateManifestSigningKeyRing.CurrentKeyId,
                SignatureAlgorithm = "RSA-SHA256",
                Signature = Convert.ToBase64String(new byte[384])
            };
        }

        [Fact]
        public void ManifestWhoseSignatureDoesNotVerifyIsRefused()
        {
            // The refusal is an InvalidDataException whose message contains "not trusted".
            InvalidDataException refused = Assert.Throws<InvalidDataException>(() => UpdateManifestSignatureVerifier.Verify(Manifest()));
            Assert.Contains("not trusted", refused.Message);
        }

        [Fact]
        public void ManifestGatesRefuseBeforeTheSignature()
        {
            ClientUpdateManifest schema = Manifest();
            schema.SchemaVersion = 2;
            ClientUpdateManifest algorithm = Manifest();
            // Only the letter case differs from the baseline, so the algorithm name is matched
            // case-sensitively.
            algorithm.SignatureAlgorithm = "rsa-sha256";
            ClientUpdateManifest key = Manifest();
            key.SigningKeyId = "unknown-key";
            ClientUpdateManifest encoding = Manifest();
            encoding.Signature = "not base64!";

            Assert.Contains("schema", Assert.Throws<InvalidDataException>(() => UpdateManifestSignatureVerifier.Verify(schema)).Message);
            Assert.Contains("algorithm", Assert.Throws<InvalidDataException>(() => UpdateManifestSignatureVerifier.Verify(algorithm)).Message);
            // An unknown key id gets the same "not trusted" message as a signature that fails to
            // verify.
            Assert.Contains("not trusted", Assert.Throws<InvalidDataException>(() => UpdateManifestSignatureVerifier.Verify(key)).Message);
            Assert.Contains("encoding", Assert.Throws<InvalidDataException>(() => UpdateManifestSignatureVerifier.Verify(encoding)).Message);
        }

        [Fact]
        public void CanonicalPayloadBindsTheFieldsTheClientTrusts()
        {
            ClientUpdateManifest lower = Manifest();
            // A lower-case hash with a trailing space gives the same payload, so the hash is
            // normalised for case and surrounding whitespace before it is signed.
            lower.PackageSha256 = new string('a', 64) + " ";
            ClientUpdateManifest otherVersion = Manifest();
            otherVersion.Version = "9.0.1";

            string payload = UpdateManifestSignatureVerifier.BuildCanonicalPayload(Manifest());
            Assert.StartsWith("schemaVersion=3\n", payload);
            Assert.Equal(payload, UpdateManifestSignatureVerifier.BuildCanonicalPayload(lower));
            // Changing only the version changes the payload, so a signature cannot be reused for
            // another version.
            Assert.NotEqual(payload, UpdateManifestSignatureVerifier.BuildCanonicalPayload(otherVersion));
        }
    }
}
