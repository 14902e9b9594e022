namespace SelmeBex.Domain.Marketplaces;

/// <summary>Служебные строки читаемого отчёта, которые не являются товаром каталога.</summary>
public static class MarketplaceSyntheticProducts
{
    public const string OzonUnallocatedSku = "__OZON_UNALLOCATED__";

    public static bool IsSynthetic(string productId)
    {
        // Leading and trailing spaces and letter case are ignored; a blank id is never synthetic.
        return !string.IsNullOrWhiteSpace(productId) &&
            productId.Trim().Equals(OzonUnallocatedSku, StringComparison.OrdinalIgnoreCase);
    }
}
