/*
 * Decides whether an Ozon supply status counts as accepted, and defines records for an accepted
 * supply and its goods. A status is trimmed and upper-cased, loses at most one leading prefix, and
 * is then looked up in a fixed set. Only four of the names in RequestNames are in that set.
 */
namespace SelmeBex.Domain.Supplies;

/// <summary>Логистические статусы поставок Ozon.</summary>
public static class OzonSupplyAcceptanceStates
{
    private static readonly string[] Prefixes = ["ORDER_STATE_", "SUPPLY_STATE_"];

    private static readonly HashSet<string> Accepted = new(StringComparer.Ordinal)
    {
        "ACCEPTANCE_AT_STORAGE_WAREHOUSE",
        "REPORTS_CONFIRMATION_AWAITING",
        "REPORT_REJECTED",
        "COMPLETED"
    };

    public static IReadOnlyList<string> RequestNames { get; } =
    [
        "DATA_FILLING",
        "READY_TO_SUPPLY",
        "ACCEPTED_AT_SUPPLY_WAREHOUSE",
        "IN_TRANSIT",
        "ACCEPTANCE_AT_STORAGE_WAREHOUSE",
        "REPORTS_CONFIRMATION_AWAITING",
        "REPORT_REJECTED",
        "COMPLETED",
        "REJECTED_AT_SUPPLY_WAREHOUSE",
        "CANCELLED"
    ];

    public static bool IsAccepted(string state)
    {
        // A null state becomes an empty string, so the method returns false instead of throwing,
        // and matching ignores case.
        var normalized = (state ?? "").Trim().ToUpperInvariant();
        foreach (var prefix in Prefixes)
        {
            // Only the first matching prefix is cut off. For example, " order_state_completed"
            // becomes "COMPLETED" and is accepted.
            if (!normalized.StartsWith(prefix, StringComparison.Ordinal))
                continue;

            normalized = normalized[prefix.Length..];
            break;
        }

        // A state that is only a prefix, such as "SUPPLY_STATE_", leaves an empty string and is
        // rejected here.
        return normalized.Length > 0 && Accepted.Contains(normalized);
    }
}

public sealed record AcceptedSupply
{
    public required long SupplyId { get; init; }

    public string Number { get; init; } = "";

    public DateOnly? CreateDate { get; init; }

    /// <summary>Дата принятия; null — ещё не принятая заявка.</summary>
    public DateOnly? FactDate { get; init; }

    public string WarehouseName { get; init; } = "";

    public int AcceptedQuantity { get; init; }

    public bool HasGoods { get; init; }
}

public sealed record AcceptedSupplyGood
{
    public required long SupplyId { get; init; }

    public long NmId { get; init; }

    public string Barcode { get; init; } = "";

    public string VendorCode { get; init; } = "";

    public string TechSize { get; init; } = "";

    public string Title { get; init; } = "";

    public int AcceptedQuantity { get; init; }

    /// <summary>
    /// A blank TechSize or one equal to "0" is shown as "Без размера".
    /// </summary>
    public string SizeText =>
        string.IsNullOrWhiteSpace(TechSize) || TechSize == "0" ? "Без размера" : TechSize;
}
