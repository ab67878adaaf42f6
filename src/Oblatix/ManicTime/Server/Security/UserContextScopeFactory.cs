using Oblatix.ManicTime.Server.Tenants;

namespace Oblatix.ManicTime.Server.Security;

public interface IUserContextScopeFactory
{
    /// <summary>
    /// Makes the context current for the calling flow until the scope is disposed.
    /// </summary>
    IDisposable Create(UserContext userContext);
}

public class UserContextScopeFactory : IUserContextScopeFactory
{
    public IDisposable Create(UserContext userContext)
    {
        var previous = UserContext.Current;
        UserContext.Current = userContext;
        return new Scope(previous);
    }

    private sealed class Scope(UserContext? previous) : IDisposable
    {
        public void Dispose() => UserContext.Current = previous;
    }
}
