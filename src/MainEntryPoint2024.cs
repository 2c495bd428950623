using Autodesk.Revit.UI;
using AlnoRex.App;
using AlnoRex.Licensing;
using AlnoRex.RibbonButtons.Silencer.Services;
using AlnoRex.Utils;

namespace AlnoRex
{
    /// <summary>
    /// The add-in's start, named in AlnoRex.addin. Sets up licensing (no network work here; each
    /// command checks the licence when clicked) and one ribbon tab with a button per tool. The
    /// formatted exports are not on the ribbon: they are reached from the Deliver window and from
    /// Flow's hand-off to Deliver.
    /// </summary>
    public class MainEntryPoint2024 : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application)
        {
            ArcLicenseRuntime.Initialize(application);

            application.CreateRibbonTab(RibbonName.TAB);
            var panel = application.CreateRibbonPanel(RibbonName.TAB, RibbonName.PANEL);

            AddProtectedButton(panel, RibbonName.FLOW, "Flow",
                "AlnoRex.RibbonButtons.Flow.Main.FlowMain",
                "Export výkazů do Excelu pro úpravy a import zpět do modelu.");
            AddProtectedButton(panel, RibbonName.DELIVER, "Deliver",
                "AlnoRex.RibbonButtons.Deliver.Main.DLVRMain",
                "Snímky výkazů, porovnání se současným stavem a formátovaný export do Excelu.");

            AddProtectedButton(panel, RibbonName.SILENCER, "Silencer",
                "AlnoRex.RibbonButtons.Silencer.Main.SilencerMain",
                "Záznam dialogů Revitu a jejich automatické odpovídání podle pravidel projektu.");

            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            // The dialog listener, if a Silencer launch started it, runs until Revit closes.
            SilencerDialogLogger.Stop();
            ArcLicenseRuntime.Shutdown();
            return Result.Succeeded;
        }

        /// <summary>
        /// No images: the buttons show their text only.
        /// </summary>
        private static void AddProtectedButton(RibbonPanel panel, string name, string text, string className, string toolTip)
        {
            var data = new PushButtonData(name, text, PathFinder.GetAssemblyPath(), className)
            {
                ToolTip = toolTip
            };
            ArcLicenseRuntime.RegisterProtectedButton(panel.AddItem(data) as PushButton);
        }
    }
}
