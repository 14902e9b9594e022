/*
 * Records whether an Ozon unified advertising offering was confirmed, missing or inactive.
 */
namespace SelmeBex.Domain.Promotion;

public enum OzonAdvertisingUnifiedOfferingConfirmation
{
    Unverified,
    Confirmed,
    NotFound,
    Inactive
}
