/*
 * Holds how a mixed selection is handled in material export, including cancel.
 */
using System.Windows;
using System.Windows.Media.Effects;

namespace AlnoRex.RibbonButtons.Flow.UI;

public enum MaterialExportMixedSelectionDecision
{
    Cancel,
    ExportWithoutMaterialMode,
    ExportMaterialOnly
}
