namespace Oblatix.ManicTime.Replication;

/// <summary>
/// Whether the account a tracker would sign in with can sign in.
/// </summary>
public enum ClientValidStatus
{
    Invalid,
    Valid,
    Locked
}
