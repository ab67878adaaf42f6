namespace Oblatix.ManicTime.Shared.Mediator;

/// <summary>
/// The request types of the program (every class that is an IRequest&lt;&gt;), by class name in any case.
/// </summary>
public class RequestTypeCache
{
    private readonly Dictionary<string, Type> _types = typeof(RequestTypeCache).Assembly.GetTypes()
        .Where(type => type is { IsClass: true, IsAbstract: false } && GetResponseType(type) != null)
        .ToDictionary(type => type.Name, StringComparer.OrdinalIgnoreCase);

    public Type? GetType(string requestName) => _types.GetValueOrDefault(requestName);

    /// <summary>
    /// The TResponse of the IRequest&lt;TResponse&gt; the type is, or null when it is no request.
    /// </summary>
    public static Type? GetResponseType(Type requestType) =>
        requestType.GetInterfaces()
            .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IRequest<>))
            ?.GetGenericArguments()[0];
}
