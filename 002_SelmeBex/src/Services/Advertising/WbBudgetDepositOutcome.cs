/*
 * Pairs a WB campaign balance with an optional warning, empty by default.
 */
using SelmeBex.Domain.Promotion;

namespace SelmeBex.Services.Advertising;

public sealed record WbBudgetDepositOutcome(
    WbCampaignBalance Balance,
    string Warning = "");
