/*
 * Persists license data as one JSON envelope at a fixed path, combining a policy cache and the
 * paid-license state. Reads never throw: a missing, unreadable or malformed file yields fresh
 * defaults. A loaded file is normalized so app code and version are filled in. For envelopes below
 * schema 2, policy fields are also copied from the paid state. Writes go to a .tmp file first,
 * then either replace the target while keeping a .bak or move into place, and I/O errors are
 * swallowed.
 */
using System;
using System.IO;
using System.Text.Json;

namespace AlnoRex.Licensing;

public sealed class ArcLicenseStorage
{
    /// <summary>
    /// Written into every saved envelope. On load, files with a lower or missing version are
    /// migrated by NormalizePolicy.
    /// </summary>
    private const int CurrentSchemaVersion = 2;
    private readonly string _statePath;

    public ArcLicenseStorage(string statePath)
    {
        _statePath = statePath ?? throw new ArgumentNullException(nameof(statePath));
    }

    public ArcLicenseState LoadOrDefault(string appCode, string clientVersion)
    {
        var cache = LoadCompositeOrDefault(appCode, clientVersion);
        return cache.PaidState ?? ArcLicenseState.CreateDefault(appCode, clientVersion);
    }

    public ArcLicenseLocalCache LoadCompositeOrDefault(string appCode, string clientVersion)
    {
        try
        {
            if (!File.Exists(_statePath))
            {
                return new ArcLicenseLocalCache
                {
                    Policy = ArcPolicyCache.CreateDefault(appCode, clientVersion),
                    PaidState = ArcLicenseState.CreateDefault(appCode, clientVersion)
                };
            }

            var json = File.ReadAllText(_statePath);
            var envelope = JsonSerializer.Deserialize<ArcLicenseCacheEnvelope>(json);
            // PaidState is preferred, and State is read for envelopes that carry only that field.
            // A JSON null envelope falls through to the default.
            var resolvedPaidState = envelope?.PaidState ?? envelope?.State ?? ArcLicenseState.CreateDefault(appCode, clientVersion);
            var resolvedPolicy = envelope?.PolicyCache ?? ArcPolicyCache.CreateDefault(appCode, clientVersion);
            NormalizePaidState(resolvedPaidState, appCode, clientVersion);
            NormalizePolicy(resolvedPolicy, appCode, clientVersion, resolvedPaidState, envelope);

            return new ArcLicenseLocalCache
            {
                Policy = resolvedPolicy,
                PaidState = resolvedPaidState
            };
        }
        catch
        {
            return new ArcLicenseLocalCache
            {
                Policy = ArcPolicyCache.CreateDefault(appCode, clientVersion),
                PaidState = ArcLicenseState.CreateDefault(appCode, clientVersion)
            };
        }
    }

    /// <summary>
    /// Pairs the state with a default policy cache, so any policy cache already in the file is
    /// replaced by defaults. SaveComposite keeps an existing policy cache.
    /// </summary>
    public void Save(ArcLicenseState state)
    {
        if (state is null)
        {
            return;
        }

        var cache = new ArcLicenseLocalCache
        {
            Policy = ArcPolicyCache.CreateDefault(state.AppCode, state.ClientVersion),
            PaidState = state
        };

        SaveComposite(cache);
    }

    public void SaveComposite(ArcLicenseLocalCache cache)
    {
        if (cache is null)
        {
            return;
        }

        try
        {
            var folder = Path.GetDirectoryName(_statePath);
            // A path with no directory part, such as a bare file name, is never saved.
            if (string.IsNullOrWhiteSpace(folder))
            {
                return;
            }

            Directory.CreateDirectory(folder);
            var tmp = _statePath + ".tmp";
            var backup = _statePath + ".bak";
            var envelope = new ArcLicenseCacheEnvelope
            {
                SchemaVersion = CurrentSchemaVersion,
                SavedAtUtc = DateTime.UtcNow,
                PolicyCache = cache.Policy,
                PaidState = cache.PaidState
            };
            var json = JsonSerializer.Serialize(envelope, new JsonSerializerOptions { WriteIndented = false });
            File.WriteAllText(tmp, json);

            if (File.Exists(_statePath))
            {
                // File.Replace swaps the new content in and keeps the previous file as .bak. On
                // the first save there is nothing to replace, so the temp file is moved instead.
                File.Replace(tmp, _statePath, backup, ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(tmp, _statePath);
            }
        }
        catch
        {
            // No-throw policy for storage operations.
        }
    }

    /// <summary>
    /// Removes only the main file; any .bak or .tmp file is left in place.
    /// </summary>
    public void Delete()
    {
        try
        {
            if (File.Exists(_statePath))
            {
                File.Delete(_statePath);
            }
        }
        catch
        {
            // No-throw policy for storage operations.
        }
    }

    private static void NormalizePaidState(ArcLicenseState state, string appCode, string clientVersion)
    {
        if (state is null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(state.AppCode))
        {
            state.AppCode = appCode;
        }

        if (string.IsNullOrWhiteSpace(state.ClientVersion))
        {
            state.ClientVersion = clientVersion;
        }
    }

    private static void NormalizePolicy(
        ArcPolicyCache policy,
        string appCode,
        string clientVersion,
        ArcLicenseState paidState,
        ArcLicenseCacheEnvelope? envelope)
    {
        if (policy is null)
        {
            return;
        }

        // Only blank values are filled in; non-blank stored values are kept.
        policy.AppCode = string.IsNullOrWhiteSpace(policy.AppCode) ? appCode : policy.AppCode;
        policy.AppVersionSeen = string.IsNullOrWhiteSpace(policy.AppVersionSeen) ? clientVersion : policy.AppVersionSeen;

        // Backward-compatible migration from legacy single-cache format.
        if ((envelope?.SchemaVersion ?? 0) < CurrentSchemaVersion && paidState is not null)
        {
            var entitlement = (paidState.EntitlementType ?? string.Empty).Trim();
            var accessMode = (paidState.AccessMode ?? string.Empty).Trim();
            var blockReason = (paidState.BlockReason ?? string.Empty).Trim();

            policy.EntitlementType = entitlement;
            policy.AccessMode = accessMode;
            policy.BlockReason = blockReason;
            policy.PolicySource = paidState.PolicySource;
            policy.MinSupportedVersion = paidState.MinSupportedVersion;
            policy.LatestVersion = paidState.LatestVersion;
            policy.PaidRequiredFromVersion = paidState.PaidRequiredFromVersion;
            policy.LastSuccessfulContactUtc = paidState.LastSuccessfulContactUtc;

            if (string.Equals(entitlement, "FREE", StringComparison.OrdinalIgnoreCase)
                && string.Equals(accessMode, "free", StringComparison.OrdinalIgnoreCase)
                && paidState.Allowed)
            {
                policy.LastKnownMode = ArcOperatingMode.Free;
                policy.FreeModeConfirmedByServer = true;
            }
        }
    }
}
