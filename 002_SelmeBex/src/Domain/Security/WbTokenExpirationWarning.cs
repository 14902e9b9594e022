/*
 * Warning levels for an expiring token, with the numeric value rising as the expiry nears.
 */
namespace SelmeBex.Domain.Security;

public enum WbTokenExpirationWarning
{
    None,
    FourteenDays,
    SevenDays,
    OneDay,
    Expired
}
