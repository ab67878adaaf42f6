using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

/// <summary>
/// A user's assignment of a category to an application or web site.
/// </summary>
public record Assignment(int UserId, string Name, string Category);

/// <summary>
/// Opens the category assignments (one document) for editing, one updater at a time.
/// </summary>
public class AssignmentUpdaterFactory(DocumentDatabase documentDatabase)
{
    internal const string Collection = "categoryAssignments";
    internal const string DocumentId = "assignments";
    private readonly SemaphoreSlim _lock = new(1, 1);

    public async Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var assignments = await documentDatabase.GetAsync<List<Assignment>>(Collection, DocumentId, cancellationToken).ConfigureAwait(false);
            return new AssignmentUpdater(documentDatabase, assignments ?? [], () => _lock.Release());
        }
        catch
        {
            _lock.Release();
            throw;
        }
    }
}

/// <summary>
/// Edits a copy of the assignments; <see cref="CommitAsync"/> writes it, <see cref="Dispose"/> lets the next updater in.
/// </summary>
public class AssignmentUpdater : IDisposable
{
    private readonly DocumentDatabase _documentDatabase;
    private readonly Action _release;
    private bool _disposed;

    internal AssignmentUpdater(DocumentDatabase documentDatabase, List<Assignment> assignments, Action release)
    {
        _documentDatabase = documentDatabase;
        Assignments = assignments;
        _release = release;
    }

    public List<Assignment> Assignments { get; }

    public void DeleteAll() => Assignments.Clear();

    public void DeleteRange(Func<Assignment, bool> predicate) => Assignments.RemoveAll(a => predicate(a));

    public Task CommitAsync(CancellationToken cancellationToken) =>
        _documentDatabase.SaveAsync(AssignmentUpdaterFactory.Collection, AssignmentUpdaterFactory.DocumentId, Assignments, cancellationToken);

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _release();
    }
}
