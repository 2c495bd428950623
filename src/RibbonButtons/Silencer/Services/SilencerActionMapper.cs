using System;
using AlnoRex.RibbonButtons.Silencer.Contracts;

namespace AlnoRex.RibbonButtons.Silencer.Services
{
    /// <summary>
    /// Maps dialog actions to the standard dialog result ids passed to OverrideResult, and to the
    /// labels and ids the windows show.
    /// </summary>
    internal static class SilencerActionMapper
    {
        /// <summary>
        /// Windows dialog result ids: 1 OK, 2 Cancel, 5 Ignore, 6 Yes, 7 No, 8 Close. Any other
        /// action, such as None, returns false with code 0, which no dialog result uses.
        /// </summary>
        public static bool TryMapActionToResultCode(SilencerDialogAction action, out int resultCode)
        {
            switch (action)
            {
                case SilencerDialogAction.Ok:
                    resultCode = 1;
                    return true;
                case SilencerDialogAction.Cancel:
                    resultCode = 2;
                    return true;
                case SilencerDialogAction.Ignore:
                    resultCode = 5;
                    return true;
                case SilencerDialogAction.Yes:
                    resultCode = 6;
                    return true;
                case SilencerDialogAction.No:
                    resultCode = 7;
                    return true;
                case SilencerDialogAction.Close:
                    resultCode = 8;
                    return true;
                default:
                    resultCode = 0;
                    return false;
            }
        }

        public static string ToDisplayLabel(SilencerDialogAction action)
        {
            // Only Ok is respelled; every other label is the member name as written.
            return action == SilencerDialogAction.Ok ? "OK" : action.ToString();
        }

        /// <summary>
        /// The lower-case member name, e.g. "ok", "close" or "none".
        /// </summary>
        public static string ToActionId(SilencerDialogAction action)
        {
            return action.ToString().ToLowerInvariant();
        }

        public static bool TryParseActionId(string id, out SilencerDialogAction action)
        {
            foreach (SilencerDialogAction value in Enum.GetValues(typeof(SilencerDialogAction)))
            {
                // Null and padded ids are accepted and case is ignored, so " OK " gives Ok; an
                // unknown id gives None and false.
                if (string.Equals(ToActionId(value), (id ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    action = value;
                    return true;
                }
            }

            action = SilencerDialogAction.None;
            return false;
        }
    }
}
