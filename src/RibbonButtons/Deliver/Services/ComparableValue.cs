using Autodesk.Revit.DB;

namespace AlnoRex.RibbonButtons.Deliver.Services
{
    /// <summary>
    /// Typed representation of a schedule field value used for comparison.
    /// </summary>
    internal sealed class ComparableValue
    {
        // Identity
        public ScheduleFieldId FieldId { get; set; }
        /// <summary>
        /// Revit storage kind of the source parameter.
        /// </summary>
        public StorageType StorageType { get; set; }

        // Numeric representations
        public double? NumericValueInternal { get; set; }
        /// <summary>
        /// Display-unit form of the number, kept alongside the internal value so a comparison can
        /// use either scale.
        /// </summary>
        public double? NumericValueDisplay { get; set; }
        public int? IntegerValue { get; set; }

        // ElementId value
        public ElementId ElementIdValue { get; set; }

        // String representations
        public string RawDisplayValue { get; set; } = string.Empty;
        public string NormalizedDisplayValue { get; set; } = string.Empty;
        public string StringValue { get; set; } = string.Empty;

        // Spec and unit context
        public ForgeTypeId SpecTypeId { get; set; }
        public ForgeTypeId UnitTypeId { get; set; }

        /// <summary>
        /// HasValue and IsComparable are separate flags, so a field can hold a value yet still be
        /// excluded from comparison.
        /// </summary>
        public bool HasValue { get; set; }
        public bool IsComparable { get; set; }
    }
}
