namespace Oblatix.ManicTime.Shared.Mediator;

/// <summary>
/// A request answered by the one handler of its type with a TResponse.
/// </summary>
public interface IRequest<TResponse>;

public interface IRequestHandler<in TRequest, TResponse> where TRequest : IRequest<TResponse>
{
    Task<TResponse> Handle(TRequest request, CancellationToken cancellationToken);
}
