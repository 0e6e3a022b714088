/*
 * Stores one token record in a single file protected through AuthService and returns it only when
 * it matches the expected account and server. The plaintext has five pipe-separated fields:
 * version, account, token, round-trip UTC expiry and server id. The three text fields are
 * Base64-encoded so that pipes inside values cannot split the record. Save writes a .tmp sibling
 * and swaps it over the target, and both Load and Save sweep leftover .tmp, .bak and .old
 * siblings. Any unreadable, mismatched or expired record is deleted on load, and both operations
 * report failure as null or false instead of throwing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;

namespace ObneBex.Services
{
    /// <summary>
    /// Version is always CurrentVersion when returned, because Load rejects any other.
    /// </summary>
    internal sealed class ProtectedTokenRecord
    {
        public int Version;
        public string AccountName;
        public string Token;
        public DateTime ExpiresUtc;
        public string ServerId;
    }

    internal sealed class ProtectedTokenStore
    {
        private const int CurrentVersion = 1;
        /// <summary>
        /// This limit is applied both to the file's byte length and to the protected string's
        /// character length.
        /// </summary>
        private const int MaximumProtectedPayloadCharacters = 65536;

        private readonly string path;

        public ProtectedTokenStore(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("Protected token path is required.", nameof(path));
            }

            // Resolved to a full path so the .tmp, .bak and .old siblings all derive from the same
            // absolute location.
            this.path = Path.GetFullPath(path);
        }

        public ProtectedTokenRecord Load(string expectedAccountName, string expectedServerId)
        {
            try
            {
                // Leftovers from an interrupted Save are removed before the real file is examined.
                DeleteTransientArtifacts();

                if (!File.Exists(path))
                {
                    return null;
                }

                var fileInfo = new FileInfo(path);
                // The byte size is checked before reading, so an empty or oversized file is
                // deleted without being read into memory.
                if (fileInfo.Length <= 0 || fileInfo.Length > MaximumProtectedPayloadCharacters)
                {
                    AppLogger.Warn("Protected token artifact had an invalid size and was removed.");
                    Clear();
                    return null;
                }

                string encodedPayload;
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan))
                using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, leaveOpen: false))
                {
                    encodedPayload = reader.ReadToEnd().Trim();
                }

                if (encodedPayload.Length <= 0 || encodedPayload.Length > MaximumProtectedPayloadCharacters)
                {
                    Clear();
                    return null;
                }

                string plaintext = AuthService.Unprotect(encodedPayload);
                if (string.IsNullOrWhiteSpace(plaintext))
                {
                    Clear();
                    return null;
                }

                // The limit of five keeps any extra pipes inside the last field; such a field then
                // fails Base64 decoding, and the catch below clears the file.
                string[] parts = plaintext.Split(new[] { '|' }, 5);
                int version;
                DateTime expiresUtc;
                if (parts.Length != 5 ||
                    !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out version) ||
                    version != CurrentVersion ||
                    !DateTime.TryParse(parts[3], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out expiresUtc))
                {
                    Clear();
                    return null;
                }

                string accountName = Decode(parts[1]);
                string token = Decode(parts[2]);
                string serverId = Decode(parts[4]);

                // Names compare case-insensitively, and a null expectation counts as empty, so a
                // record saved with a null server id matches a null expectedServerId.
                if (!string.Equals(accountName, expectedAccountName ?? string.Empty, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(serverId, expectedServerId ?? string.Empty, StringComparison.OrdinalIgnoreCase) ||
                    expiresUtc <= DateTime.UtcNow ||
                    string.IsNullOrWhiteSpace(token))
                {
                    Clear();
                    return null;
                }

                return new ProtectedTokenRecord
                {
                    Version = version,
                    AccountName = accountName,
                    Token = token,
                    ExpiresUtc = expiresUtc,
                    ServerId = serverId
                };
            }
            catch (Exception ex)
            {
                AppLogger.Error("ProtectedTokenStore.Load failed.", ex);
                Clear();
                return null;
            }
        }

        public bool Save(string accountName, string token, DateTime expiresUtc, string serverId)
        {
            string temporaryPath = GetTemporaryPath();

            try
            {
                // Invalid input also erases the existing stored token rather than leaving the old
                // one in place.
                if (string.IsNullOrWhiteSpace(accountName) ||
                    string.IsNullOrWhiteSpace(token) ||
                    expiresUtc <= DateTime.UtcNow)
                {
                    Clear();
                    return false;
                }

                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                string plaintext = string.Join("|", new[]
                {
                    CurrentVersion.ToString(CultureInfo.InvariantCulture),
                    Encode(accountName),
                    Encode(token),
                    expiresUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
                    Encode(serverId ?? string.Empty)
                });

                string encodedPayload = AuthService.Protect(plaintext);
                if (string.IsNullOrWhiteSpace(encodedPayload) ||
                    encodedPayload.Length > MaximumProtectedPayloadCharacters)
                {
                    Clear();
                    return false;
                }

                // A stale temporary file is removed first because FileMode.CreateNew below fails
                // if the file already exists.
                DeleteFileBestEffort(temporaryPath);

                byte[] bytes = new UTF8Encoding(false).GetBytes(encodedPayload);
                // WriteThrough together with Flush(true) pushes the bytes to disk before the swap,
                // so the target is replaced only by a complete file.
                using (var temporaryStream = new FileStream(
                    temporaryPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    4096,
                    FileOptions.WriteThrough))
                {
                    temporaryStream.Write(bytes, 0, bytes.Length);
                    temporaryStream.Flush(true);
                }

                if (File.Exists(path))
                {
                    // File.Replace swaps the temporary file in with no backup copy, and ignores
                    // failures to carry over the old file's metadata.
                    File.Replace(temporaryPath, path, null, ignoreMetadataErrors: true);
                }
                else
                {
                    File.Move(temporaryPath, path);
                }

                // The attributes are applied to the final file after the swap; any failure to set
                // them is ignored.
                TryRestrictArtifactAttributes(path);
                DeleteTransientArtifacts();
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Error("ProtectedTokenStore.Save failed.", ex);
                // On failure only the temporary file is removed; a target already in place stays
                // as it was.
                DeleteFileBestEffort(temporaryPath);
                return false;
            }
        }

        public void Clear()
        {
            try
            {
                DeleteFileBestEffort(path);
                DeleteTransientArtifacts();
            }
            catch (Exception ex)
            {
                AppLogger.Error("ProtectedTokenStore.Clear failed.", ex);
            }
        }

        private string GetTemporaryPath()
        {
            return path + ".tmp";
        }

        private void DeleteTransientArtifacts()
        {
            DeleteFileBestEffort(path + ".tmp");
            DeleteFileBestEffort(path + ".bak");
            DeleteFileBestEffort(path + ".old");
        }

        private static void DeleteFileBestEffort(string candidate)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(candidate) || !File.Exists(candidate))
                {
                    return;
                }

                // Attributes are reset first because a read-only file cannot be deleted; this also
                // clears the Hidden flag set by Save.
                File.SetAttributes(candidate, FileAttributes.Normal);
                File.Delete(candidate);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        private static void TryRestrictArtifactAttributes(string candidate)
        {
            try
            {
                if (File.Exists(candidate))
                {
                    File.SetAttributes(candidate, FileAttributes.Hidden | FileAttributes.NotContentIndexed);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        private static string Encode(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));
        }

        private static string Decode(string value)
        {
            // FromBase64String throws on malformed input, and Load relies on its own catch to
            // handle that.
            return Encoding.UTF8.GetString(Convert.FromBase64String(value ?? string.Empty));
        }
    }
}
