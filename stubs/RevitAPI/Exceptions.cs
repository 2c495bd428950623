// Stand-in of Revit's API for building and testing AlnoRex off Revit.
namespace Autodesk.Revit.Exceptions;

/// <summary>Thrown when the model is changed outside a started transaction, as Revit does.</summary>
public partial class ModificationOutsideTransactionException : System.InvalidOperationException
{
    public ModificationOutsideTransactionException(string message) : base(message) { }
}
