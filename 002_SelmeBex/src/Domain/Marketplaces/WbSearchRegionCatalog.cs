/*
 * Holds a fixed catalog of search regions, each pairing a city name with an integer Destination.
 * Moscow is exposed on its own and reused as the first entry of MajorRussianCities, so both refer
 * to the same instance. The list keeps declaration order and is exposed as read-only.
 */
namespace SelmeBex.Domain.Marketplaces;

/// <summary>
/// Record equality compares both Name and Destination. ToString returns only Name, so a region
/// shows as its city wherever it is converted to text.
/// </summary>
public sealed record WbSearchRegion(string Name, int Destination)
{
    public override string ToString() => Name;
}

public static class WbSearchRegionCatalog
{
    public static WbSearchRegion Moscow { get; } = new("Москва", -1257786);

    /// <summary>
    /// Destination values are stored as given and are not checked or derived here.
    /// </summary>
    public static IReadOnlyList<WbSearchRegion> MajorRussianCities { get; } =
    [
        Moscow,
        new WbSearchRegion("Санкт-Петербург", -1123300),
        new WbSearchRegion("Новосибирск", -364763),
        new WbSearchRegion("Екатеринбург", -5818883),
        new WbSearchRegion("Казань", -2133462),
        new WbSearchRegion("Нижний Новгород", 12358579),
        new WbSearchRegion("Красноярск", 12356481),
        new WbSearchRegion("Челябинск", -1581743),
        new WbSearchRegion("Самара", -283781),
        new WbSearchRegion("Уфа", 12358495),
        new WbSearchRegion("Ростов-на-Дону", -2228342),
        new WbSearchRegion("Краснодар", 12358062),
        new WbSearchRegion("Омск", -3902444),
        new WbSearchRegion("Воронеж", 12358283),
        new WbSearchRegion("Пермь", 12358361),
        new WbSearchRegion("Волгоград", -4039473),
        new WbSearchRegion("Саратов", 12358459),
        new WbSearchRegion("Тюмень", 12358475),
        new WbSearchRegion("Иркутск", -5827722),
        new WbSearchRegion("Владивосток", 123587791),
        new WbSearchRegion("Хабаровск", -1785058),
        new WbSearchRegion("Южно-Сахалинск", 1259570251),
        new WbSearchRegion("Калининград", -331411),
        new WbSearchRegion("Махачкала", 1259571072)
    ];
}
