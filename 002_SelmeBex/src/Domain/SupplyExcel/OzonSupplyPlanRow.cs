namespace SelmeBex.Domain.SupplyExcel;

/// <summary>
/// Строка сырого отчёта Ozon о товарах и остатках по кластерам за анализируемый период
/// (заказы, остатки, фактически выкупленные).
/// </summary>
public sealed record OzonSupplyPlanRow
{
    /// <summary>
    /// Text fields start as empty strings, not null. Because this is a record, two rows with equal
    /// values in every property compare equal.
    /// </summary>
    public string Sku { get; init; } = "";
    public string OfferId { get; init; } = "";
    public string ProductName { get; init; } = "";

    /// <summary>Числовой идентификатор кластера Ozon.</summary>
    public long ClusterId { get; init; }

    /// <summary>Текстовое имя кластера.</summary>
    public string ClusterName { get; init; } = "";

    /// <summary>
    /// Counts left unset read as 0.
    /// </summary>
    public int Orders { get; init; }
    public int FbsOrders { get; init; }
    public int Delivered { get; init; }
    public int Cancelled { get; init; }
    public int Stock { get; init; }
    public int IncomingSupply { get; init; }
    public int InWayToClient { get; init; }
    public int InWayFromClient { get; init; }
    public int SellerStock { get; init; }

    /// <summary>
    /// Признак того, что в отчёте есть измеренный процент выкупа; сам процент — в <see cref="MeasuredBuyoutRate"/>.
    /// </summary>
    public bool HasMeasuredBuyoutRate { get; init; }
    /// <summary>
    /// Defaults to 0 when unset, so a measured zero and a missing rate look the same. Read it only
    /// when HasMeasuredBuyoutRate is true.
    /// </summary>
    public decimal MeasuredBuyoutRate { get; init; }

    /// <summary>Выкупленные и отменённые штуки для расчёта выкупа.</summary>
    public int BuyoutDelivered { get; init; }
    public int BuyoutCancelled { get; init; }

    /// <summary>Размер из отчёта (например «45-48»).</summary>
    public string SizeLabel { get; init; } = "";
    public string ModelKey { get; init; } = "";

    /// <summary>URL фото товара из отчёта.</summary>
    public string PhotoUrl { get; init; } = "";

    /// <summary>Код ТНВЭД из отчёта.</summary>
    public string Tnved { get; init; } = "";
}
