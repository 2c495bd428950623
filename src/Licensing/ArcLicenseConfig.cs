using System;
using System.IO;
using System.Text.Json;

namespace AlnoRex.Licensing
{
    /// <summary>
    /// Licensing settings. ServerUrl, LicenseKey, Email and the timeouts are read from
    /// license.config.json in the EvreNex folder; no server address and no key are built in.
    /// Enabled and RequireSignedGrace are fixed in code and are not read from any file.
    /// </summary>
    public sealed class ArcLicenseConfig
    {
        private const int DefaultRequestTimeoutSeconds = 10;
        private const int DefaultHeartbeatIntervalSeconds = 300;

        private string _serverUrl = string.Empty;
        private string _licenseStatePath = ArcLicensePaths.LicenseStateFile;
        private int _heartbeatIntervalSeconds = DefaultHeartbeatIntervalSeconds;

        public string AppCode => "ALNOREX";

        /// <summary>
        /// The licensing protocol version, not the add-in version.
        /// </summary>
        public string ClientVersion => EvreNexClientVersion.Value;

        public bool Enabled => true;

        public bool RequireSignedGrace => true;

        /// <summary>
        /// No key ships, so a cached grace signature never verifies and offline grace fails closed.
        /// </summary>
        public string GraceVerificationPublicKey => string.Empty;

        /// <summary>
        /// Trimmed and kept without a trailing slash; empty means no server.
        /// </summary>
        public string ServerUrl
        {
            get => _serverUrl;
            set => _serverUrl = (value ?? string.Empty).Trim().TrimEnd('/');
        }

        /// <summary>
        /// When set, key and e-mail win over the ones in the cached licence state.
        /// </summary>
        public string? LicenseKey { get; set; }

        public string? Email { get; set; }

        public string LicenseStatePath
        {
            get => _licenseStatePath;
            set => _licenseStatePath = string.IsNullOrWhiteSpace(value) ? ArcLicensePaths.LicenseStateFile : value;
        }

        public int RequestTimeoutSeconds { get; set; } = DefaultRequestTimeoutSeconds;

        /// <summary>
        /// Zero or less falls back to the default, so the heartbeat loop never spins.
        /// </summary>
        public int HeartbeatIntervalSeconds
        {
            get => _heartbeatIntervalSeconds;
            set => _heartbeatIntervalSeconds = value > 0 ? value : DefaultHeartbeatIntervalSeconds;
        }

        /// <summary>
        /// Never throws and never returns null: a missing or unreadable file gives the defaults.
        /// Keys not listed in ArcLicenseConfigFile are ignored.
        /// </summary>
        public static ArcLicenseConfig Load()
        {
            var config = new ArcLicenseConfig();
            try
            {
                ArcLicensePaths.EnsureInitialized();
                var path = ArcLicensePaths.LicenseConfigFile;
                if (!File.Exists(path))
                {
                    return config;
                }

                var file = JsonSerializer.Deserialize<ArcLicenseConfigFile>(
                    File.ReadAllText(path),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip });
                if (file == null)
                {
                    return config;
                }

                config.ServerUrl = file.ServerUrl;
                config.LicenseKey = string.IsNullOrWhiteSpace(file.LicenseKey) ? null : file.LicenseKey.Trim();
                config.Email = string.IsNullOrWhiteSpace(file.Email) ? null : file.Email.Trim();
                if (file.RequestTimeoutSeconds is > 0)
                {
                    config.RequestTimeoutSeconds = file.RequestTimeoutSeconds.Value;
                }

                config.HeartbeatIntervalSeconds = file.HeartbeatIntervalSeconds ?? DefaultHeartbeatIntervalSeconds;
            }
            catch (Exception ex)
            {
                ArcLicenseLogger.Warn("License config load failed: " + ex.Message);
            }

            return config;
        }

        private sealed class ArcLicenseConfigFile
        {
            public string? ServerUrl { get; set; }
            public string? LicenseKey { get; set; }
            public string? Email { get; set; }
            public int? RequestTimeoutSeconds { get; set; }
            public int? HeartbeatIntervalSeconds { get; set; }
        }
    }
}
