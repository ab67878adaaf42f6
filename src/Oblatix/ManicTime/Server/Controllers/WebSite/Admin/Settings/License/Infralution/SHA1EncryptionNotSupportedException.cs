/*
 * A plain Exception subclass with no added state or behaviour; its three constructors pass
 * nothing, a message, or a message and an inner exception to the base class.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution {

public class SHA1EncryptionNotSupportedException : Exception
{
    public SHA1EncryptionNotSupportedException()
    {
    }
    public SHA1EncryptionNotSupportedException(string message)
        : base(message)
    {
    }

    public SHA1EncryptionNotSupportedException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
}
