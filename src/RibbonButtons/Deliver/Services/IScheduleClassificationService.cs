/*
 * Contract for classifying a schedule within a document. The enums name the calling context, how
 * an identity field was classified and why a field was excluded.
 */
using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
#pragma warning disable RVTX002
    public enum ScheduleClassificationCallerContext
    {
        Export = 0,
        SnapshotCreation = 1,
        CompareCurrentSnapshot = 2,
        DebugDump = 3
    }

    public enum ScheduleIdentityFieldClassification
    {
        ResolvableIdentityField = 0,
        VirtualScheduleField = 1,
        UnsupportedIdentityField = 2
    }

    /// <summary>
    /// None is 0 and therefore also the enum's default value.
    /// </summary>
    public enum ScheduleIdentityFieldExclusionReason
    {
        None = 0,
        CombinedParameter = 1,
        FormulaField = 2,
        PercentageField = 3,
        CountField = 4,
        NoSchedulableField = 5,
        NoResolvableParameterIdentity = 6,
        UnsupportedSource = 7
    }

    public interface IScheduleClassificationService
    {
        ScheduleClassificationResult Classify(
            Document doc,
            ViewSchedule schedule,
            ScheduleClassificationOptions options);
    }
#pragma warning restore RVTX002
}
