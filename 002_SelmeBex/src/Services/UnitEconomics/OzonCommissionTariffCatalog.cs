using SelmeBex.Domain.UnitEconomics;

namespace SelmeBex.Services.UnitEconomics;

/// <summary>
/// Ozon's published category tariffs, read once from the tariff file shipped beside the program.
/// Without the file the table is null and the calculator keeps the category commission.
/// </summary>
public sealed class OzonCommissionTariffCatalog
{
    private readonly Lazy<OzonCommissionTariffTable?> _table;

    public OzonCommissionTariffCatalog()
        : this(Path.Combine(AppContext.BaseDirectory, "Assets", "OzonCommissionTariffs.csv"))
    {
    }

    public OzonCommissionTariffCatalog(string path)
    {
        _table = new Lazy<OzonCommissionTariffTable?>(() =>
            File.Exists(path) ? OzonCommissionTariffTable.Parse(File.ReadLines(path)) : null);
    }

    public OzonCommissionTariffTable? Table => _table.Value;
}
