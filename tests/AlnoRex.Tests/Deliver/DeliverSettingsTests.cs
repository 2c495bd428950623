using AlnoRex.RibbonButtons.Deliver.Models;
using AlnoRex.RibbonButtons.Deliver.Services;
using Autodesk.Revit.UI;
using Xunit;

namespace AlnoRex.Tests.Deliver;

/// <summary>Project settings stored in the model, the per-user settings file, the project reset and the API queue.</summary>
public class DeliverSettingsTests
{
    [Fact]
    public void Project_settings_default_to_A4_and_a_saved_format_is_loaded_back()
    {
        var model = new DeliverModel();
        var service = new DeliverProjectSettingsService();

        Assert.True(service.TryLoad(model.Document, out var settings, out var error), error);
        Assert.Equal("A4", settings.DefaultPaperFormat);

        settings.DefaultPaperFormat = "A3";
        Assert.True(service.TrySave(model.Document, settings, out error), error);
        Assert.True(service.TryLoad(model.Document, out var loaded, out error), error);
        Assert.Equal("A3", loaded.DefaultPaperFormat);
    }

    [Fact]
    public void Reset_removes_the_snapshots_and_brings_the_default_settings_back()
    {
        var model = new DeliverModel();
        var storage = new DLVRSnapshotStorageService();
        var settingsService = new DeliverProjectSettingsService();
        Assert.True(storage.SaveNamedSnapshot(model.Document, model.Snapshot(model.Itemized), "Issue A", out _, out var error), error);
        settingsService.TryLoad(model.Document, out var settings, out _);
        settings.DefaultPaperFormat = "A3";
        Assert.True(settingsService.TrySave(model.Document, settings, out error), error);

        Assert.True(new DLVRProjectResetService().TryResetProject(model.Document, out error), error);

        Assert.True(storage.TryGetSnapshotCountsBySchedule(model.Document, out var counts, out error), error);
        Assert.Empty(counts);
        settingsService.TryLoad(model.Document, out var reloaded, out _);
        Assert.Equal("A4", reloaded.DefaultPaperFormat);
    }

    [Fact]
    public void Local_settings_round_trip_through_the_settings_file()
    {
        var service = new DeliverLocalSettingsService();
        File.Delete(service.SettingsFilePath);
        Assert.True(service.TryLoad(out var settings));
        settings.Language = "English";
        settings.ExportWithDebugFiles = true;

        Assert.True(service.TrySave(settings));
        Assert.True(service.TryLoad(out var loaded));

        Assert.Equal("English", loaded.Language);
        Assert.True(loaded.ExportWithDebugFiles);
    }

    [Fact]
    public void The_api_queue_runs_every_action_even_after_one_throws()
    {
        var handler = new DLVRUiApiEventHandler();
        var ran = new List<string>();
        handler.Enqueue(_ => ran.Add("first"));
        handler.Enqueue(_ => throw new InvalidOperationException("broken"));
        handler.Enqueue(_ => ran.Add("third"));

        handler.Execute(null);

        Assert.Equal(new[] { "first", "third" }, ran);
    }
}
