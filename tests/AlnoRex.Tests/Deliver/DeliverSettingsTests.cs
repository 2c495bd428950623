/*
 * Tests Deliver's per-user settings file, the queue of actions run through the API event handler,
 * and how the formatted export style settings fill in blank values.
 */
using AlnoRex.RibbonButtons.Deliver.Models;
using AlnoRex.RibbonButtons.Deliver.Services;
using Autodesk.Revit.UI;
using Xunit;

namespace AlnoRex.Tests.Deliver;

/// <summary>The per-user settings file and the API queue.</summary>
public class DeliverSettingsTests
{
    [Fact]
    public void Local_settings_round_trip_through_the_settings_file()
    {
        var service = new DeliverLocalSettingsService();
        // With no settings file present, TryLoad is still expected to succeed.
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

        // Execute gets no UIApplication, since none of the queued actions reads it. The throwing
        // second action must not stop the third.
        handler.Execute(null);

        Assert.Equal(new[] { "first", "third" }, ran);
    }

    [Fact]
    public void Table_footer_and_unknown_rows_inherit_normalized_colours_and_sizes()
    {
        var settings = DeliverFormattedExportStyleSettings.CreateDefault();
        settings.FooterStyle.FillHex = "ffeeaa";
        settings.FooterStyle.Font.FontSize = 0;
        settings.TableFooterStyle.FillHex = "";
        settings.TableFooterStyle.Font = null!;
        settings.DataRowStyle.FontColorHex = " ";
        settings.UnknownRowStyle.FontColorHex = "";

        // Blank values take others in the expected result. The empty table footer fill takes the
        // footer's ffeeaa with a leading #, the footer's zero font size gives 12, and the blank
        // data and unknown row colours give #000000.
        var styles = settings.ToRuntimeStyles();

        Assert.Equal("#ffeeaa", styles.TableFooterFillHex);
        Assert.Equal(12, styles.TableFooterFontSize);
        Assert.Equal("#000000", styles.UnknownRowFontColorHex);
    }
}
