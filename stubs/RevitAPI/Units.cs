// Stand-in of Revit's API for building and testing AlnoRex off Revit.
using System.Globalization;

namespace Autodesk.Revit.DB;

/// <summary>A spec or unit identifier compared by its TypeId text.</summary>
public partial class ForgeTypeId : IEquatable<ForgeTypeId>
{
    public ForgeTypeId(string typeId) => TypeId = typeId;

    public string TypeId { get; }

    public bool Equals(ForgeTypeId? other) => other is not null && other.TypeId == TypeId;
    public override bool Equals(object? obj) => Equals(obj as ForgeTypeId);
    public override int GetHashCode() => TypeId.GetHashCode();
    public override string ToString() => TypeId;

    public static bool operator ==(ForgeTypeId? a, ForgeTypeId? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ForgeTypeId? a, ForgeTypeId? b) => !(a == b);
}

public static partial class SpecTypeId
{
    public static ForgeTypeId Length { get; } = new("autodesk.spec.aec:length-2.0.0");
    public static ForgeTypeId Area { get; } = new("autodesk.spec.aec:area-2.0.0");
    public static ForgeTypeId Volume { get; } = new("autodesk.spec.aec:volume-2.0.0");
    public static ForgeTypeId Number { get; } = new("autodesk.spec.aec:number-2.0.0");

    public static partial class Boolean
    {
        public static ForgeTypeId YesNo { get; } = new("autodesk.spec:spec.bool-1.0.0");
    }

    public static partial class Reference
    {
        public static ForgeTypeId Material { get; } = new("autodesk.spec.reference:material-1.0.0");
    }
}

public partial class FormatOptions
{
    public FormatOptions(ForgeTypeId unitTypeId, double accuracy)
    {
        _unitTypeId = unitTypeId;
        Accuracy = accuracy;
    }

    private readonly ForgeTypeId _unitTypeId;
    public double Accuracy { get; }
    public ForgeTypeId GetUnitTypeId() => _unitTypeId;
}

/// <summary>Project units: display unit and accuracy per spec (metric: mm, m², m³).</summary>
public partial class Units
{
    private readonly Dictionary<ForgeTypeId, FormatOptions> _options = new();

    public Units(UnitSystem unitSystem)
    {
        var metric = unitSystem == UnitSystem.Metric;
        _options[SpecTypeId.Length] = metric ? new(new(UnitTypeIds.Millimeters), 1) : new(new(UnitTypeIds.Feet), 1.0 / 256);
        _options[SpecTypeId.Area] = metric ? new(new(UnitTypeIds.SquareMeters), 0.01) : new(new(UnitTypeIds.SquareFeet), 0.01);
        _options[SpecTypeId.Volume] = metric ? new(new(UnitTypeIds.CubicMeters), 0.01) : new(new(UnitTypeIds.CubicFeet), 0.01);
    }

    public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) =>
        _options.TryGetValue(specTypeId, out var o) ? o : new FormatOptions(new ForgeTypeId(UnitTypeIds.General), 0.01);
}

internal static class UnitTypeIds
{
    internal const string Millimeters = "autodesk.unit.unit:millimeters-1.0.1";
    internal const string Feet = "autodesk.unit.unit:feet-1.0.1";
    internal const string SquareMeters = "autodesk.unit.unit:squareMeters-1.0.1";
    internal const string SquareFeet = "autodesk.unit.unit:squareFeet-1.0.1";
    internal const string CubicMeters = "autodesk.unit.unit:cubicMeters-1.0.1";
    internal const string CubicFeet = "autodesk.unit.unit:cubicFeet-1.0.1";
    internal const string General = "autodesk.unit.unit:general-1.0.1";
}

public static partial class UnitUtils
{
    private static readonly (string Unit, double PerFoot)[] Factors =
    {
        ("millimeters", 304.8), ("centimeters", 30.48), ("decimeters", 3.048), ("meters", 0.3048),
        ("inches", 12), ("feet", 1),
        ("squareMillimeters", 92903.04), ("squareCentimeters", 929.0304), ("squareMeters", 0.09290304), ("squareFeet", 1),
        ("cubicMillimeters", 28316846.592), ("cubicCentimeters", 28316.846592), ("cubicMeters", 0.028316846592), ("cubicFeet", 1),
        ("degrees", 180 / Math.PI), ("radians", 1),
    };

    private static double Factor(ForgeTypeId unitTypeId)
    {
        var name = unitTypeId.TypeId.Split(':').Last().Split('-')[0];
        // Each unit is a pure scale factor here, and any unit not in the table converts with
        // factor 1. Revit converts units that have an offset, such as degrees Celsius or
        // Fahrenheit, which this stub leaves unchanged.
        return Factors.FirstOrDefault(f => f.Unit == name).PerFoot is var f && f != 0 ? f : 1;
    }

    public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / Factor(unitTypeId);
    public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * Factor(unitTypeId);
}

public static partial class UnitFormatUtils
{
    /// <summary>
    /// The forEditing flag is ignored, and the text always uses the invariant culture with no unit
    /// symbol. Revit takes the decimal symbol and digit grouping from the Units and can add the
    /// unit symbol set in the format options.
    /// </summary>
    public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing)
    {
        var options = units.GetFormatOptions(specTypeId);
        var shown = UnitUtils.ConvertFromInternalUnits(value, options.GetUnitTypeId());
        var decimals = options.Accuracy > 0 ? Math.Max(0, (int)Math.Ceiling(-Math.Log10(options.Accuracy) - 1e-9)) : 2;
        return Math.Round(shown, Math.Min(decimals, 15)).ToString("F" + decimals, CultureInfo.InvariantCulture);
    }
}

public static partial class LabelUtils
{
    /// <summary>
    /// Only the listed built-in parameters get a label here, and any other gives its enum name.
    /// Revit returns the user-visible, localized label for each one.
    /// </summary>
    public static string GetLabelFor(BuiltInParameter builtInParam) => builtInParam switch
    {
        BuiltInParameter.ALL_MODEL_MARK => "Mark",
        BuiltInParameter.ALL_MODEL_TYPE_MARK => "Type Mark",
        BuiltInParameter.SYMBOL_NAME_PARAM => "Type Name",
        BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM => "Family Name",
        BuiltInParameter.ELEM_TYPE_PARAM => "Type",
        BuiltInParameter.ELEM_FAMILY_PARAM => "Family",
        BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM => "Family and Type",
        BuiltInParameter.ID_PARAM => "Id",
        BuiltInParameter.VIEW_PHASE => "Phase",
        _ => builtInParam.ToString(),
    };
}
