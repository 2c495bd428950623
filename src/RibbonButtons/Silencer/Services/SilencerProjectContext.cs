/*
 * Works out which Revit project is active and gives it a stable key and identity for per-project
 * state. The document opening and opened events bracket a load. The opening handler stores the
 * incoming path, and the opened handler records the project through SilencerStateStore and clears
 * that path. When no active document gives a known identity, the stored path fills in, so a
 * project still loading can be named. Keys are lower-cased paths with backslashes. Identities
 * carry a SHA-256 hex hash of the best available path.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;
using Autodesk.Revit.DB;
using AlnoRex.RibbonButtons.Silencer.Contracts;
using AlnoRex.RibbonButtons.Silencer.UI;
using UIApplication = Autodesk.Revit.UI.UIApplication;

namespace AlnoRex.RibbonButtons.Silencer.Services
{
    internal sealed class ActiveProjectInfo
    {
        public string ProjectKey { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;
        public bool IsKnown { get; set; }
        public SilencerProjectIdentity Identity { get; set; } = new SilencerProjectIdentity();
    }

    internal static class SilencerProjectContext
    {
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Pending path and name of a document between its opening and opened events; both are
        /// guarded by SyncRoot.
        /// </summary>
        private static string _openingProjectPath;
        private static string _openingProjectName;

        public static void HandleDocumentOpening(Autodesk.Revit.DB.Events.DocumentOpeningEventArgs args)
        {
            if (args == null)
            {
                return;
            }

            lock (SyncRoot)
            {
                // The display name is the file name of the normalised path, for example "a.rvt".
                _openingProjectPath = NormalizePath(args.PathName);
                _openingProjectName = BuildDisplayName(_openingProjectPath);
            }
        }

        public static void HandleDocumentOpened(Autodesk.Revit.DB.Events.DocumentOpenedEventArgs args)
        {
            if (args == null)
            {
                return;
            }

            lock (SyncRoot)
            {
                try
                {
                    // Only a successful open with a document is recorded, and any exception from
                    // resolving or recording is swallowed.
                    if (args.Status == Autodesk.Revit.DB.Events.RevitAPIEventStatus.Succeeded && args.Document != null)
                    {
                        var info = ResolveFromDocument(args.Document);
                        SilencerStateStore.TouchProject(info.ProjectKey, info.DisplayName, info.Path, DateTime.Now);
                    }
                }
                catch
                {
                }

                // Cleared even when the open failed or was cancelled, so a stale path is not
                // reported later.
                _openingProjectPath = null;
                _openingProjectName = null;
            }
        }

        public static ActiveProjectInfo ResolveActiveProject(UIApplication app)
        {
            var active = app?.ActiveUIDocument?.Document;
            if (active != null)
            {
                var info = ResolveFromDocument(active);
                // An active document whose identity is not reliable falls through to the pending
                // path or the unknown result.
                if (info.IsKnown)
                {
                    return info;
                }
            }

            lock (SyncRoot)
            {
                if (!string.IsNullOrWhiteSpace(_openingProjectPath))
                {
                    return new ActiveProjectInfo
                    {
                        ProjectKey = BuildProjectKey(_openingProjectPath),
                        DisplayName = string.IsNullOrWhiteSpace(_openingProjectName) ? BuildDisplayName(_openingProjectPath) : _openingProjectName,
                        Path = _openingProjectPath,
                        IsKnown = true,
                        Identity = BuildIdentity(_openingProjectName, _openingProjectPath, string.Empty, string.Empty)
                    };
                }
            }

            // The unknown result has an empty key, so callers can tell it apart from a real
            // project.
            return new ActiveProjectInfo
            {
                ProjectKey = string.Empty,
                DisplayName = "(unknown project)",
                Path = string.Empty,
                IsKnown = false,
                Identity = new SilencerProjectIdentity { DisplayName = "(unknown project)" }
            };
        }

        public static ActiveProjectInfo ResolveFromDocument(Document document)
        {
            if (document == null)
            {
                return new ActiveProjectInfo
                {
                    IsKnown = false,
                    DisplayName = "(unknown project)"
                };
            }

            var path = NormalizePath(document.PathName);
            var title = document.Title ?? string.Empty;
            var centralPath = string.Empty;
            // Central model lookup failures leave the central path empty instead of stopping
            // resolution.
            try
            {
                if (document.IsWorkshared)
                {
                    var central = document.GetWorksharingCentralModelPath();
                    if (central != null)
                    {
                        centralPath = NormalizePath(ModelPathUtils.ConvertModelPathToUserVisiblePath(central));
                    }
                }
            }
            catch
            {
                centralPath = string.Empty;
            }

            var key = BuildProjectKey(path);
            // A document with no local path, such as one never saved, falls back to its central
            // model path for the key.
            if (string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(centralPath))
            {
                key = BuildProjectKey(centralPath);
            }

            var identity = BuildIdentity(title, path, centralPath, key);
            return new ActiveProjectInfo
            {
                ProjectKey = key,
                DisplayName = !string.IsNullOrWhiteSpace(title) ? title : BuildDisplayName(path),
                Path = path,
                IsKnown = identity.IsReliable,
                Identity = identity
            };
        }

        public static string BuildProjectKey(string rawPathOrName)
        {
            if (string.IsNullOrWhiteSpace(rawPathOrName))
            {
                return string.Empty;
            }

            // A raw path like " C:/Proj/A.rvt " gives "c:\proj\a.rvt", so spellings that differ
            // only in case, slash direction or outer spaces share one key.
            var normalized = NormalizePath(rawPathOrName);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                return normalized;
            }

            return rawPathOrName.Trim().ToLowerInvariant();
        }

        private static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            return path.Trim()
                .Replace('/', '\\')
                .ToLowerInvariant();
        }

        private static string BuildDisplayName(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return "(unknown project)";
            }

            var name = System.IO.Path.GetFileName(path);
            // A path ending in a separator has an empty file name, so the whole path is shown.
            return string.IsNullOrWhiteSpace(name) ? path : name;
        }

        private static SilencerProjectIdentity BuildIdentity(string title, string fullPath, string centralPath, string projectKey)
        {
            var normalizedPath = NormalizePath(fullPath);
            var normalizedCentral = NormalizePath(centralPath);
            var fileName = string.IsNullOrWhiteSpace(normalizedPath) ? string.Empty : System.IO.Path.GetFileName(normalizedPath);
            // The hash source is the local path, then the central path, then the given key, in
            // that order.
            var key = !string.IsNullOrWhiteSpace(normalizedPath) ? normalizedPath : normalizedCentral;
            if (string.IsNullOrWhiteSpace(key))
            {
                key = projectKey ?? string.Empty;
            }

            return new SilencerProjectIdentity
            {
                DisplayName = !string.IsNullOrWhiteSpace(title) ? title : BuildDisplayName(normalizedPath),
                FileName = fileName ?? string.Empty,
                FullPath = normalizedPath,
                CentralModelPath = normalizedCentral,
                DocumentTitle = title ?? string.Empty,
                ProjectGuidOrHash = ComputeStableHash(key)
            };
        }

        private static string ComputeStableHash(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            // The same input always gives the same 64-character lower-case hex string, so it can
            // identify a project across sessions.
            using (var sha = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(value);
                var hash = sha.ComputeHash(bytes);
                var sb = new StringBuilder(hash.Length * 2);
                for (var i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                }

                return sb.ToString();
            }
        }
    }
}
