/*
 * Enums for the dialog silencer: who resolved a dialog, what triggered a batch, which button
 * action was taken, and the global and per-project modes.
 */
namespace AlnoRex.RibbonButtons.Silencer.Contracts
{
    internal enum DialogResolvedBy
    {
        None = 0,
        User = 1,
        Auto = 2
    }

    internal enum DialogBatchTriggerKind
    {
        CommandBased = 0,
        TimedBurst = 1,
        Unknown = 2
    }

    internal enum SilencerDialogAction
    {
        None = 0,
        Ok = 1,
        Cancel = 2,
        Close = 3,
        Yes = 4,
        No = 5,
        Ignore = 6
    }

    internal enum SilencerMode
    {
        Off = 0,
        Discovery = 1,
        On = 2
    }

    internal enum ProjectSilencerMode
    {
        /// <summary>
        /// Zero, so a default project mode is InheritGlobal.
        /// </summary>
        InheritGlobal = 0,
        ForceOn = 1,
        ForceOff = 2,
        ResearchOnly = 3
    }
}
