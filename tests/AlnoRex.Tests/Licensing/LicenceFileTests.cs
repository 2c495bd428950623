/*
 * Checks ArcLicenseStorage's file handling. A composite cache keeps its policy and paid state
 * across repeated saves and a load through a fresh storage object, and the previous file is kept
 * as a .bak copy. An old schema-1 single-state file loads as confirmed free mode.
 */
using AlnoRex.Licensing;
using Xunit;

namespace AlnoRex.Tests.Licensing;

public class LicenceFileTests
{
    [Fact]
    public void Licence_file_keeps_policy_and_paid_state_across_saves()
    {
        var path = Path.Combine(TestProfile.NewFolder("licence-file"), "license.json");
        var storage = new ArcLicenseStorage(path);
        var cache = storage.LoadCompositeOrDefault("ALNOREX", "1.2.0");
        cache.Policy.LastKnownMode = ArcOperatingMode.PaidRequired;
        cache.Policy.LastSuccessfulContactUtc = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        cache.PaidState.LicenseKey = "K-1";
        cache.PaidState.Email = "a@example.test";
        cache.PaidState.SeatsTotal = 3;

        storage.SaveComposite(cache);
        cache.PaidState.Email = "b@example.test";
        // The second save keeps the first save's content in the backup, so the backup still holds
        // the earlier email.
        storage.SaveComposite(cache);
        var loaded = new ArcLicenseStorage(path).LoadCompositeOrDefault("ALNOREX", "1.2.0");

        Assert.Equal(ArcOperatingMode.PaidRequired, loaded.Policy.LastKnownMode);
        Assert.Equal(cache.Policy.LastSuccessfulContactUtc, loaded.Policy.LastSuccessfulContactUtc);
        Assert.Equal("K-1", loaded.PaidState.LicenseKey);
        Assert.Equal("b@example.test", loaded.PaidState.Email);
        Assert.Equal(3, loaded.PaidState.SeatsTotal);
        Assert.Contains("a@example.test", File.ReadAllText(path + ".bak"));
    }

    [Fact]
    public void Old_single_state_file_with_free_access_migrates_to_confirmed_free()
    {
        var path = Path.Combine(TestProfile.NewFolder("licence-file"), "license.json");
        File.WriteAllText(path,
            "{\"SchemaVersion\":1,\"State\":{\"EntitlementType\":\"FREE\",\"AccessMode\":\"free\",\"Allowed\":true}}");

        var loaded = new ArcLicenseStorage(path).LoadCompositeOrDefault("ALNOREX", "1.2.0");

        Assert.Equal(ArcOperatingMode.Free, loaded.Policy.LastKnownMode);
        Assert.True(loaded.Policy.FreeModeConfirmedByServer);
        // AppCode is filled from the code passed to the load, since the old file carries none.
        Assert.Equal("ALNOREX", loaded.PaidState.AppCode);
    }
}
