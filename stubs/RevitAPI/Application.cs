// Stand-in of Revit's API for building and testing AlnoRex off Revit.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices;

public enum LanguageType { Unknown = -1, English_USA = 0, Russian = 10, Czech = 11 }

/// <summary>The Revit session; a test or host raises its document events through the Raise methods.</summary>
public partial class Application
{
    public LanguageType Language { get; set; } = LanguageType.English_USA;
    public string VersionNumber { get; set; } = "2024";

    public event EventHandler<DocumentOpeningEventArgs>? DocumentOpening;
    public event EventHandler<DocumentOpenedEventArgs>? DocumentOpened;

    /// <summary>Stand-in helper: raises DocumentOpening.</summary>
    public void RaiseDocumentOpening(string pathName) => DocumentOpening?.Invoke(this, new DocumentOpeningEventArgs(pathName));

    /// <summary>Stand-in helper: raises DocumentOpened for a document.</summary>
    public void RaiseDocumentOpened(Document document, RevitAPIEventStatus status = RevitAPIEventStatus.Succeeded) =>
        DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(document, status));
}

public partial class ControlledApplication
{
    public LanguageType Language { get; set; } = LanguageType.English_USA;
}
