/*
 * Exposes one lazily created, process-wide set of network endpoint values as read-only properties,
 * each forwarding straight to the NetworkEndpointSettings instance captured at creation. The first
 * read of Current builds the service from NetworkEndpointSettings.Current, and every later read
 * returns that same instance, so endpoint values come from one settings object for the life of the
 * process.
 */
using System;
using System.Collections.Generic;

namespace ObneBex.Services.Configuration
{
    /// <summary>
    /// Provides network endpoints through the application service boundary
    /// instead of exposing process-wide configuration fields.
    /// </summary>
    internal sealed class EndpointConfigurationService
    {
        /// <summary>
        /// Passing true makes the Lazy thread-safe, so concurrent first reads of Current run Create
        /// once and all see one instance; an exception thrown by Create is cached and rethrown on
        /// each later read.
        /// </summary>
        private static readonly Lazy<EndpointConfigurationService> LazyCurrent =
            new Lazy<EndpointConfigurationService>(Create, true);

        private readonly NetworkEndpointSettings settings;

        /// <summary>
        /// The constructor is private, so instances only come from Create; the null check means no
        /// forwarding property needs its own null handling.
        /// </summary>
        private EndpointConfigurationService(NetworkEndpointSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            this.settings = settings;
        }

        internal static EndpointConfigurationService Current
        {
            get { return LazyCurrent.Value; }
        }

        private static EndpointConfigurationService Create()
        {
            return new EndpointConfigurationService(NetworkEndpointSettings.Current);
        }

        internal string ServerAddress
        {
            get { return settings.ServerAddress; }
        }

        internal int TextPort
        {
            get { return settings.TextPort; }
        }

        internal string TextTlsServerName
        {
            get { return settings.TextTlsServerName; }
        }

        internal int VoicePort
        {
            get { return settings.VoicePort; }
        }

        internal int FilePort
        {
            get { return settings.FilePort; }
        }

        internal string FileServerBaseUrl
        {
            get { return settings.FileServerBaseUrl; }
        }

        internal string FileUploadUrl
        {
            get { return settings.FileUploadUrl; }
        }

        internal string UpdateManifestUrl
        {
            get { return settings.UpdateManifestUrl; }
        }

        internal bool AllowInsecureHttpFallback
        {
            get { return settings.AllowInsecureHttpFallback; }
        }

        internal IEnumerable<string> GetFileUploadUrlCandidates()
        {
            return settings.GetFileUploadUrlCandidates();
        }

        internal IEnumerable<string> GetUpdateManifestUrlCandidates()
        {
            return settings.GetUpdateManifestUrlCandidates();
        }
    }
}
