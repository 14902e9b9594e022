namespace SelmeBex.Services.Advertising;

/// <summary>
/// A WB campaign's remaining budget in rubles as last observed. A failed read keeps the last known
/// amount (null when none) and carries the error text instead.
/// </summary>
public sealed record WbCampaignBalance(decimal? Amount, DateTimeOffset ObservedAt, string Error = "");
