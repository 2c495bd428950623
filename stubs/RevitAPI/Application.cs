// Stand-in of Revit's API for building and testing AlnoRex off Revit.
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices;

public enum LanguageType { Unknown = -1, English_USA = 0, Russian = 10, Czech = 11 }

/// <summary>The Revit session.</summary>
public partial class Application
{
    public LanguageType Language { get; } = LanguageType.English_USA;
    public string VersionNumber { get; } = "2024";

    public event EventHandler<DocumentOpeningEventArgs>? DocumentOpening;
    public event EventHandler<DocumentOpenedEventArgs>? DocumentOpened;
}

public partial class ControlledApplication
{
    public LanguageType Language { get; } = LanguageType.English_USA;
}
