/*
 * An exception for something requested that does not exist.
 */
namespace ServiceObjectModel;

public class NotFoundException(string message) : Exception(message);
