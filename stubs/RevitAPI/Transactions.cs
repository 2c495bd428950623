// Stand-in of Revit's API for building and testing AlnoRex off Revit.
namespace Autodesk.Revit.DB;

/// <summary>A model transaction: RollBack (or Dispose without Commit) restores the model as it was at Start.</summary>
public partial class Transaction : IDisposable
{
    private readonly Document _document;
    private TransactionStatus _status = TransactionStatus.Uninitialized;
    private Action? _restore;

    /// <summary>
    /// The name is dropped here, while Revit keeps it as the transaction's name.
    /// </summary>
    public Transaction(Document document, string name)
    {
        _document = document;
    }

    public TransactionStatus Start()
    {
        if (_document.ActiveTransaction is not null)
            throw new InvalidOperationException("Another transaction is already started in this document.");
        if (_status != TransactionStatus.Uninitialized)
            throw new InvalidOperationException("The transaction has already been started.");
        _restore = _document.CaptureState();
        _document.ActiveTransaction = this;
        return _status = TransactionStatus.Started;
    }

    public TransactionStatus Commit()
    {
        EnsureStarted();
        End();
        return _status = TransactionStatus.Committed;
    }

    public TransactionStatus RollBack()
    {
        EnsureStarted();
        _restore!();
        End();
        return _status = TransactionStatus.RolledBack;
    }

    public TransactionStatus GetStatus() => _status;

    public void Dispose()
    {
        if (_status == TransactionStatus.Started)
            RollBack();
    }

    private void EnsureStarted()
    {
        if (_status != TransactionStatus.Started)
            throw new InvalidOperationException("The transaction has not been started.");
    }

    private void End()
    {
        _document.ActiveTransaction = null;
        _restore = null;
    }
}
