namespace SelmeBex.Domain.UnitEconomics;

/// <summary>
/// Тариф WB для одного склада — результат парсинга CSV из Google-таблицы.
///
/// Формат строки CSV:
///   warehouse,storage_base_per_day,storage_liter_per_day,fbs_base,fbs_per_unit
///
/// Примеры:
///   Краснодар (Тихорецкая),0.07,0.04,,              ← только хранение, нет FBS-доставки
///   Тула,,,32,0.1                                     ← только FBS-доставка, нет хранения
///   Коледино,0.07,0.04,50,0.2                        ← есть оба
/// </summary>
public sealed record WbBoxTariff
{
    /// <summary>Название склада, например "Коледино", "Подольск".</summary>
    public string WarehouseName { get; init; } = "";

    /// <summary>Коэффициент хранения (база) в день. 0 — нет хранения на этом складе.</summary>
    public decimal StorageBasePerDay { get; init; }

    /// <summary>Коэффициент объёма: стоимость в день на литр.</summary>
    public decimal StorageLiterPerDay { get; init; }

    /// <summary>Минимальная ставка доставки FBS. Null — склад не поддерживает FBS-схему.</summary>
    public decimal? FbsDeliveryBase { get; init; }

    /// <summary>Ставка FBS на литр объёма. Null — склад не поддерживает FBS-схему.</summary>
    public decimal? FbsDeliveryLiter { get; init; }

    /// <summary>Признак наличия тарифа хранения для этого склада.</summary>
    public bool HasStorage => StorageBasePerDay > 0m;

    /// <summary>Признак наличия FBS-тарифа доставки для этого склада.</summary>
    public bool HasFbsDelivery => FbsDeliveryBase is > 0m;

    /// <summary>Отображаемое название строки тарифов в UI.</summary>
    public string DisplayName => WarehouseName;
}
