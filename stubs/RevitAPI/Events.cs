// Stand-in of Revit's API for building and testing AlnoRex off Revit.
namespace Autodesk.Revit.DB.Events;

public enum RevitAPIEventStatus { Failed = -1, Succeeded = 0, Cancelled = 1 }

public partial class DocumentOpeningEventArgs : EventArgs
{
    public DocumentOpeningEventArgs(string pathName) => PathName = pathName;
    public string PathName { get; }
}

public partial class RevitAPIPostDocEventArgs : EventArgs
{
    public RevitAPIPostDocEventArgs(Document document, RevitAPIEventStatus status)
    {
        Document = document;
        Status = status;
    }

    public Document Document { get; }
    public RevitAPIEventStatus Status { get; }
}

public partial class DocumentOpenedEventArgs : RevitAPIPostDocEventArgs
{
    public DocumentOpenedEventArgs(Document document, RevitAPIEventStatus status) : base(document, status) { }
}
