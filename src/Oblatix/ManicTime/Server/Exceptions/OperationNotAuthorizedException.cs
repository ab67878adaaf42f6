namespace Oblatix.ManicTime.Server.Exceptions;

/// <summary>
/// The current user may not do the operation; answered with 403.
/// </summary>
public class OperationNotAuthorizedException(string operation) : Exception("Not authorized: " + operation);
