using Oblatix.ManicTime.Server.Exceptions;

namespace Oblatix.ManicTime.Server.Security;

public enum Operation
{
    ViewUsers,
    CreateSetup,
    EditScreenshotsSettings,
    EditEmailReportsSettings,
    EditAnnualLeaves
}

/// <summary>
/// The operations the current user may do on the whole server.
/// </summary>
public class AuthorizationToken(IEnumerable<Operation> operations)
{
    private readonly HashSet<Operation> _operations = operations.ToHashSet();

    /// <summary>
    /// A token that allows nothing.
    /// </summary>
    public static AuthorizationToken NotSet { get; } = new([]);

    public static AuthorizationToken All { get; } = new(Enum.GetValues<Operation>());

    public IReadOnlyCollection<Operation> Operations => _operations;

    public bool IsAuthorized(Operation operation) => _operations.Contains(operation);

    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
            throw new OperationNotAuthorizedException(operation.ToString());
    }
}
