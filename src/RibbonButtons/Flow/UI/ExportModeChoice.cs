/*
 * Holds the user's export choice: cancel, one file or several files.
 */
using System.Windows;
using System.Windows.Media.Effects;

namespace AlnoRex.RibbonButtons.Flow.UI;

public enum ExportModeChoice
{
    Cancel,
    SingleFile,
    MultipleFiles
}
