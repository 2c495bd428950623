// Stand-in of Revit's API for building and testing AlnoRex off Revit.
namespace Autodesk.Revit.DB;

public enum StorageType { None = 0, Integer = 1, Double = 2, String = 3, ElementId = 4 }

public enum SectionType { None = -1, Header = 0, Body = 1, Summary = 2, Footer = 3 }

public enum ScheduleFieldType
{
    Instance = 0,
    ElementType = 1,
    Count = 2,
    ViewBased = 4,
    Formula = 5,
    Percentage = 6,
    Room = 7,
    FromRoom = 8,
    ToRoom = 9,
    ProjectInfo = 10,
    Material = 11,
    MaterialQuantity = 12,
    RevitLinkInstance = 13,
    RevitLinkType = 14,
    Space = 16,
    CombinedParameter = 20,
}

public enum ScheduleFilterType
{
    Invalid = -1,
    Equal = 0,
    NotEqual = 1,
    GreaterThan = 2,
    GreaterThanOrEqual = 3,
    LessThan = 4,
    LessThanOrEqual = 5,
    Contains = 6,
    NotContains = 7,
    BeginsWith = 8,
    NotBeginsWith = 9,
    EndsWith = 10,
    NotEndsWith = 11,
    HasParameter = 12,
    HasValue = 13,
    HasNoValue = 14,
    IsAssociatedWithGlobalParameter = 15,
    IsNotAssociatedWithGlobalParameter = 16,
}

public enum ScheduleSortOrder { Ascending = 0, Descending = 1 }

/// <summary>
/// Revit's ViewType has more members than this stub, such as EngineeringPlan, Walkthrough and
/// Rendering.
/// </summary>
public enum ViewType
{
    Undefined = 0,
    FloorPlan = 1,
    CeilingPlan = 2,
    Elevation = 3,
    ThreeD = 4,
    Schedule = 5,
    DrawingSheet = 6,
    DraftingView = 10,
    Legend = 11,
    AreaPlan = 116,
    Section = 117,
    Detail = 118,
}

public enum ViewDuplicateOption { Duplicate = 0, AsDependent = 1, WithDetailing = 2 }

public enum UnitSystem { Metric = 0, Imperial = 1 }

public enum WorksetKind { OtherWorkset = 0, UserWorkset = 1, FamilyWorkset = 2, StandardWorkset = 3, ViewWorkset = 4 }

public enum WallFunction { Interior = 0, Exterior = 1, Foundation = 2, Retaining = 3, Soffit = 4, Coreshaft = 5 }

public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3, Pending = 4, Error = 5, Proceed = 6 }
