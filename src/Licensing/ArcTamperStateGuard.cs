/*
 * StoreAll serializes ArcTamperSnapshot to JSON and writes it to the roaming and local app-data
 * paths. The runtime fallback file is a third target, written only when either of those writes
 * fails. ValidateStrict reads back whichever of the three files exist. It passes only if at least
 * one exists, every one parses, and each carries the expected machine id and exactly the expected
 * payload hash. ClearAll deletes those files and the ones at legacy locations, ignoring failures.
 * All paths are asked from ArcLicensePaths on each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace AlnoRex.Licensing
{
    /// <summary>
    /// What the clock guard stores after each server contact: whose state it was, when, and a hash
    /// of the licence fields that offline grace rests on.
    /// </summary>
    internal sealed class ArcTamperSnapshot
    {
        /// <summary>
        /// ValidateStrict compares only MachineId and PayloadHash. The two timestamps are stored as
        /// strings and are not read in this class.
        /// </summary>
        public string? MachineId { get; set; }
        public string? LastSeenUtc { get; set; }
        public string? LastServerUtc { get; set; }
        public string? PayloadHash { get; set; }
    }

    /// <summary>
    /// Keeps the tamper snapshot in two places (roaming and local app data); the runtime fallback
    /// folder takes it when one of those writes fails. Strict validation needs every stored copy to
    /// match.
    /// </summary>
    internal sealed class ArcTamperStateGuard
    {
        /// <summary>
        /// The same name is used for writing, for reading, and for the legacy fallback roots in
        /// ClearAll.
        /// </summary>
        private const string FallbackFileName = "n2.bin";

        public void StoreAll(ArcTamperSnapshot snapshot)
        {
            // A null snapshot writes nothing, so any earlier copies stay in place.
            if (snapshot == null)
            {
                return;
            }

            var json = JsonSerializer.Serialize(snapshot);
            // '&=' does not short-circuit, so the local write is attempted even when the roaming
            // one fails. Example: roaming fails and local succeeds, so allWritten is false and the
            // fallback is written too.
            var allWritten = TryWrite(ArcLicensePaths.GetAppDataTamperPath(), json);
            allWritten &= TryWrite(ArcLicensePaths.GetLocalAppDataTamperPath(), json);
            if (!allWritten)
            {
                TryWrite(Path.Combine(ArcLicensePaths.GetRuntimeFallbackRoot(), FallbackFileName), json);
            }
        }

        public bool ValidateStrict(string? machineId, string payloadHash, out string reason)
        {
            var snapshots = new List<ArcTamperSnapshot>();
            // Missing files are skipped. A file that exists but cannot be read or parsed fails the
            // whole check at once, even if the other copies are fine.
            foreach (var path in CurrentPaths())
            {
                if (!File.Exists(path))
                {
                    continue;
                }

                try
                {
                    var snapshot = JsonSerializer.Deserialize<ArcTamperSnapshot>(File.ReadAllText(path));
                    if (snapshot == null)
                    {
                        reason = "Lokální záznam pro offline ověření je poškozený.";
                        return false;
                    }

                    snapshots.Add(snapshot);
                }
                catch
                {
                    reason = "Lokální záznam pro offline ověření je poškozený.";
                    return false;
                }
            }

            // With no copy at all the check fails rather than passing.
            if (snapshots.Count == 0)
            {
                reason = "Chybí lokální záznam pro offline ověření.";
                return false;
            }

            foreach (var snapshot in snapshots)
            {
                // The machine id is compared trimmed and case-insensitively, so a stored " ABC "
                // matches "abc".
                if (!string.Equals((snapshot.MachineId ?? string.Empty).Trim(), (machineId ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    reason = "Lokální záznam patří jinému počítači.";
                    return false;
                }

                // The hash must match exactly, case-sensitive and ordinal, so any change to the
                // hashed licence fields fails validation.
                if (!string.Equals(snapshot.PayloadHash ?? string.Empty, payloadHash ?? string.Empty, StringComparison.Ordinal))
                {
                    reason = "Lokální licenční stav byl změněn.";
                    return false;
                }
            }

            reason = "OK";
            return true;
        }

        /// <summary>
        /// Deletes the current copies and those left by older versions.
        /// </summary>
        public void ClearAll()
        {
            // CurrentPaths is a lazy iterator, so it is copied into a list before the legacy paths
            // are appended.
            var paths = new List<string>(CurrentPaths());
            paths.AddRange(ArcLicensePaths.GetLegacyAppDataTamperPaths());
            paths.AddRange(ArcLicensePaths.GetLegacyLocalAppDataTamperPaths());
            foreach (var root in ArcLicensePaths.GetLegacyRuntimeFallbackRoots())
            {
                paths.Add(Path.Combine(root, FallbackFileName));
            }

            foreach (var path in paths)
            {
                // Each delete has its own try, so one locked or missing file does not stop the
                // rest from being removed.
                try
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                catch
                {
                    // ignore cleanup failures
                }
            }
        }

        private static IEnumerable<string> CurrentPaths()
        {
            yield return ArcLicensePaths.GetAppDataTamperPath();
            yield return ArcLicensePaths.GetLocalAppDataTamperPath();
            yield return Path.Combine(ArcLicensePaths.GetRuntimeFallbackRoot(), FallbackFileName);
        }

        /// <summary>
        /// Creates the target folder first. Any exception is logged as a warning and reported as
        /// false, which StoreAll uses to decide whether to write the fallback.
        /// </summary>
        private static bool TryWrite(string path, string content)
        {
            try
            {
                var folder = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                File.WriteAllText(path, content);
                return true;
            }
            catch (Exception ex)
            {
                ArcLicenseLogger.Warn("Tamper state write failed: " + ex.Message);
                return false;
            }
        }
    }
}
