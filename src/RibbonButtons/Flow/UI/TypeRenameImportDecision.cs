/*
 * Holds the user's answer to a type rename on import: apply, reject or cancel.
 */
using System.Windows;
using System.Windows.Media.Effects;

namespace AlnoRex.RibbonButtons.Flow.UI;

public enum TypeRenameImportDecision
{
    Apply,
    Reject,
    Cancel
}
