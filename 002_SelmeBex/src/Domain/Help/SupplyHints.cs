/*
 * Text constants for the supply planning page. They cover the sales-rate period, the days of sales
 * a delivery must cover, the lead time whose stock is subtracted, the safety margin, and which
 * rows and sheets go into the exported Excel files.
 */
namespace SelmeBex.Domain.Help;

/// <summary>
/// Static hint texts for the supply planning page. Nothing here computes quantities.
/// </summary>
public static class SupplyHints
{
    public const string SeasonalDemand = "Период, по которому считается средний темп продаж. Для сезонных товаров выберите период прошлого сезона.";
    public const string PurchaseDays = "На сколько дней продаж должно хватить товара после прихода поставки.";
    public const string LeadTimeDays = "Сколько дней пройдёт до начала продаж новой поставки. Остаток на это время вычитается из расчёта.";
    public const string SafetyStockPercent = "Запас сверх расчётного количества на случай роста продаж или задержки поставки.";
    public const string ExportTitle = "Что попадёт в файлы";
    public const string ExportSelection = "Файлы создаются по отмеченным строкам и выбранным листам.";
    public const string ExportFilterTitle = "Какие строки войдут";
    public const string ExportFilter = "Строки с нулевым количеством к поставке в файлы не попадают.";
    /// <summary>
    /// SectionTitle and SectionOverview describe the whole page. The export texts come as title and
    /// body pairs.
    /// </summary>
    public const string SectionTitle = "Планирование поставок";
    public const string SectionOverview = "Раздел считает, сколько товара довезти на склады маркетплейсов, по темпу продаж, остаткам и сроку доставки, и создаёт файлы Excel для поставки.";
}
