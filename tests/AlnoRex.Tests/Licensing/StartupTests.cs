/*
 * Runs the add-in's start as Revit does. OnStartup is called on a test UIControlledApplication
 * with no licence config file, and the ribbon buttons it built are checked. The command licence
 * gate must refuse while licensing is running. OnShutdown is then called, and the behaviour after
 * shutdown is checked.
 */
using AlnoRex.App;
using AlnoRex.Licensing;
using AlnoRex.Utils;
using Autodesk.Revit.UI;
using Xunit;

namespace AlnoRex.Tests.Licensing;

/// <summary>
/// The add-in's start as Revit runs it: OnStartup builds the ribbon, the commands' licence check
/// still refuses, OnShutdown ends licensing.
/// </summary>
[Collection("Licence")]
public class StartupTests
{
    [Fact]
    public void Startup_builds_the_ribbon_and_shutdown_ends_licensing()
    {
        // With no config file there is no server address, so no operating mode can be determined.
        LicenceTestServer.WriteConfigFile(null);
        var app = new UIControlledApplication();
        var entry = new MainEntryPoint2024();

        Assert.Equal(Result.Succeeded, entry.OnStartup(app));
        List<PushButton> buttons;
        try
        {
            // Collects every push button on the add-in tab; the order asserted below follows the
            // panels.
            buttons = app.GetRibbonPanels(RibbonName.TAB).SelectMany(p => p.GetItems()).OfType<PushButton>().ToList();
            Assert.Equal(
                new[] { "AlnoRex.RibbonButtons.Flow.Main.FlowMain", "AlnoRex.RibbonButtons.Deliver.Main.DLVRMain", "AlnoRex.RibbonButtons.Silencer.Main.SilencerMain" },
                buttons.Select(b => b.ClassName));
            foreach (var button in buttons)
            {
                Assert.Equal(PathFinder.GetAssemblyPath(), button.AssemblyName);
                // Each button must name a type in this assembly that Revit can run as a command.
                Assert.True(typeof(IExternalCommand).IsAssignableFrom(typeof(MainEntryPoint2024).Assembly.GetType(button.ClassName)));
                Assert.True(button.Enabled);
            }

            // While licensing runs, an Idling pass turns a disabled button back on.
            buttons[0].Enabled = false;
            app.RaiseIdling();
            Assert.True(buttons[0].Enabled);

            // Other tests' dialogs may land in the shared list meanwhile: look only at the new ones.
            var shownBefore = TaskDialog.Shown.Count;
            // Counting dialogs first and skipping them isolates this call's message from dialogs
            // shown by other tests.
            Assert.False(ArcLicenseRuntime.EnsureLicensedOrShowMessage("AlnoRex Flow"));
            Assert.Contains(TaskDialog.Shown.Skip(shownBefore),
                d => d.StartsWith("AlnoRex: AlnoRex Flow není dostupná.") && d.Contains("Nepodařilo se určit režim oprávnění"));
        }
        finally
        {
            Assert.Equal(Result.Succeeded, entry.OnShutdown(app));
        }

        // After shutdown Idling no longer re-enables the button, and the gate reports that
        // licensing was never initialised.
        buttons[0].Enabled = false;
        app.RaiseIdling();
        Assert.False(buttons[0].Enabled);
        var shownAfterShutdown = TaskDialog.Shown.Count;
        Assert.False(ArcLicenseRuntime.EnsureLicensedOrShowMessage("AlnoRex Deliver"));
        Assert.Contains("AlnoRex: Licencování nebylo inicializováno.", TaskDialog.Shown.Skip(shownAfterShutdown));
    }
}
