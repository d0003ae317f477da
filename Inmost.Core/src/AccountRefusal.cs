/*
 * Lists the reasons an account action can be refused; the default zero value is None.
 */
namespace Inmost.Core;

public enum AccountRefusal
{
    None,
    SignedOut,
    Taken,
    TooMany,
    BadAddress,
    BadCode,
    MailFailed,
    Refused,
    Unreachable,
}
