// Stand-in of Revit's API for building and testing AlnoRex off Revit.
namespace Autodesk.Revit.Attributes;

public enum TransactionMode { Manual = 1, ReadOnly = 2 }

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public partial class TransactionAttribute : Attribute
{
    public TransactionAttribute(TransactionMode mode) => Mode = mode;
    public TransactionMode Mode { get; }
}
