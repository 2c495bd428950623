/*
 * Places a context menu as a dropdown under an anchor element, with their right edges lined up.
 * ConfigureDropdown ties the menu to the anchor in custom placement mode, and RightAlignedBelow
 * supplies the candidate positions WPF picks from.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace AlnoRex.RibbonButtons.Flow.UI
{
    internal static class FlowMenuStyler
    {
        public static void ConfigureDropdown(ContextMenu menu, FrameworkElement anchor)
        {
            if (menu == null || anchor == null)
                return;

            menu.PlacementTarget = anchor;
            menu.Placement = PlacementMode.Custom;
            menu.HorizontalOffset = 0;
            menu.VerticalOffset = 0;
            menu.CustomPopupPlacementCallback = RightAlignedBelow;
        }

        private static CustomPopupPlacement[] RightAlignedBelow(Size popupSize, Size targetSize, Point offset)
        {
            // The first candidate puts the popup below the target and the second puts it above. X
            // is target width minus popup width: a 100-wide target and a 160-wide popup give X =
            // -60, so the popup extends left and the right edges meet.
            return new[]
            {
                new CustomPopupPlacement(
                    new Point(targetSize.Width - popupSize.Width, targetSize.Height),
                    PopupPrimaryAxis.Horizontal),
                new CustomPopupPlacement(
                    new Point(targetSize.Width - popupSize.Width, -popupSize.Height),
                    PopupPrimaryAxis.Horizontal)
            };
        }
    }
}
