/*
 * Rounds an amount to whole units, halves away from zero, and formats it with current-culture
 * grouping and a ruble sign.
 */
using System.Globalization;

namespace SelmeBex.Domain.Operational
{
    public static class OperationalMoneyText
    {
        public static string Format(decimal value)
            => decimal.Round(value, 0, MidpointRounding.AwayFromZero).ToString("N0", CultureInfo.CurrentCulture) + " ₽";
    }
}
