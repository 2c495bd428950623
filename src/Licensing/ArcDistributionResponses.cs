/*
 * Data shapes that System.Text.Json fills from two server replies: a distribution check with
 * access and update fields, and a download catalogue of products, each listing its installers by
 * language. Each property is bound to a snake_case JSON key by its JsonPropertyName attribute, so
 * renaming a C# property is harmless but changing the key string breaks the mapping. The types
 * hold no logic, and keys missing from a reply leave their properties at default values.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using Autodesk.Revit.DB;
using AlnoRex.Licensing;
using Autodesk.Revit.UI;

using WinForms = System.Windows.Forms;

namespace AlnoRex.Licensing
{
    /// <summary>
    /// distribution-check response DTO.
    /// </summary>
    internal sealed class ArcDistributionCheckResponse
    {
        /// <summary>
        /// Nullable so that a reply without this key (null) can be told apart from an explicit
        /// false; the same holds for the other bool? properties.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("access_allowed")]
        public bool? AccessAllowed { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("access_status")]
        public string AccessStatus { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("access_message")]
        public string AccessMessage { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("update_available")]
        public bool? UpdateAvailable { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("latest_version")]
        public string LatestVersion { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("download_url")]
        public string DownloadUrl { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("is_forced")]
        public bool? IsForced { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("release_notes")]
        public string ReleaseNotes { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("forced_reason")]
        public string ForcedReason { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("min_required_version")]
        public string MinRequiredVersion { get; set; }

        /// <summary>
        /// Held as a raw JsonElement so any JSON shape is accepted; when the key is absent it stays
        /// default, whose ValueKind is Undefined, so check ValueKind before reading it.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("detail")]
        public System.Text.Json.JsonElement Detail { get; set; }
    }

    /// <summary>
    /// Response shape pro katalog installerů.
    /// </summary>
    internal sealed class ArcDownloadsResponse
    {
        /// <summary>
        /// Null, not empty, when the reply has no products key, so check for null before iterating.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("products")]
        public List<ArcDownloadsProduct> Products { get; set; }
    }

    internal sealed class ArcDownloadsProduct
    {
        [System.Text.Json.Serialization.JsonPropertyName("code")]
        public string Code { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("latest_release")]
        public string LatestRelease { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("channel")]
        public string Channel { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("forced")]
        public bool? Forced { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("min_client_version")]
        public string MinClientVersion { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("release_notes")]
        public string ReleaseNotes { get; set; }

        /// <summary>
        /// One entry per language, each paired with its own download address; it may likewise be
        /// null.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("installers")]
        public List<ArcDownloadsInstaller> Installers { get; set; }
    }

    internal sealed class ArcDownloadsInstaller
    {
        [System.Text.Json.Serialization.JsonPropertyName("lang")]
        public string Lang { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("url")]
        public string Url { get; set; }
    }
}
