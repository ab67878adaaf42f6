namespace Oblatix.ManicTime.Shared.Notifications;

/// <summary>
/// A message for one user.
/// </summary>
public record Notification(int Id, int UserId, string Message, DateTime CreatedUtcTime);
