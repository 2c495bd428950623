/*
 * Decides how one captured dialog is handled by checking, in order, the master mode, the project
 * identity, the project profile and the matched rule. The first failed check returns Ignore or
 * ListenOnly with a reason, and only an enabled rule with a usable result code returns
 * AutoResolve.
 */
using AlnoRex.RibbonButtons.Silencer.Contracts;

namespace AlnoRex.RibbonButtons.Silencer.Services
{
    internal sealed class SilencerDecisionService
    {
        public SilencerDecision Decide(
            SilencerMode masterMode,
            SilencerProjectIdentity projectIdentity,
            DialogCapture capture,
            bool isProjectProfileEnabled,
            SavedDialogRule profileRule)
        {
            // Off is the only case that returns Ignore; every other refusal still listens to the
            // dialog.
            if (masterMode == SilencerMode.Off)
                return SilencerDecision.Ignore("Master mode is Off.");

            if (masterMode == SilencerMode.Discovery)
                return SilencerDecision.ListenOnly("Discovery mode.");

            if (projectIdentity == null || !projectIdentity.IsReliable)
                return SilencerDecision.ListenOnly("Project identity is not reliable.");

            if (!isProjectProfileEnabled)
                return SilencerDecision.ListenOnly("Project profile disabled or missing.");

            if (profileRule == null || !profileRule.IsEnabled)
                return SilencerDecision.ListenOnly("No enabled matching project rule.");

            int resultCode;
            // An explicit result code wins; the action is mapped only when no code is set, and an
            // unmappable action falls back to listening.
            if (profileRule.DefaultResultCode.HasValue)
            {
                resultCode = profileRule.DefaultResultCode.Value;
            }
            else if (!SilencerActionMapper.TryMapActionToResultCode(profileRule.DefaultAction, out resultCode))
            {
                return SilencerDecision.ListenOnly("Rule does not contain a valid override result.");
            }

            return SilencerDecision.AutoResolve(profileRule, resultCode);
        }
    }
}
