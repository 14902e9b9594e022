/*
 * Builds the card list for the unit cost page by merging three sources in a fixed order: barcode
 * rows of report lines, marketplace catalog products with their variants, and saved unit cost
 * entries that have no supply. A private builder keeps cards in insertion order, with lookups by
 * card key and by normalized barcode. When a later source hits a known key or barcode, it fills
 * gaps in the existing card or size instead of creating a new one. Text fields keep the first
 * non-blank value seen, so report data, read first, wins over catalog data. Build then copies the
 * drafts into UnitCostCard records sorted by title, vendor code, article and key.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Profitability;
using SelmeBex.Services.Catalog;
using System.Globalization;

namespace SelmeBex.Services.Profitability;

/// <summary>Размер карточки для странички себестоимости (компактный просмотр без обогащения).</summary>
public sealed record UnitCostCardSize
{
    /// <summary>Отображаемый размер.</summary>
    public string SizeLabel { get; init; } = "";

    /// <summary>Принятые в подсчёт штрихкоды.</summary>
    public IReadOnlyList<string> Barcodes { get; init; } = Array.Empty<string>();

    /// <summary>Supply SKU для сквозной себестоимости.</summary>
    public string SupplySku { get; init; } = "";
}

/// <summary>Карточка, сгруппированная по артикулу.</summary>
public sealed record UnitCostCard
{
    /// <summary>Ключ карточки.</summary>
    public string Key { get; init; } = "";

    /// <summary>Площадка.</summary>
    public MarketplaceKind? Marketplace { get; init; }

    /// <summary>Подключение площадки.</summary>
    public string StoreId { get; init; } = "";

    /// <summary>Артикул WB.</summary>
    public long NmId { get; init; }

    /// <summary>Название.</summary>
    public string Title { get; init; } = "";

    /// <summary>Артикул продавца.</summary>
    public string VendorCode { get; init; } = "";

    /// <summary>Ссылка на фото.</summary>
    public string PhotoUrl { get; init; } = "";

    /// <summary>Размеры карточки.</summary>
    public IReadOnlyList<UnitCostCardSize> Sizes { get; init; } = Array.Empty<UnitCostCardSize>();
}

/// <summary>Сборка карточек и размеров из каталогов и отчёта.</summary>
public static class UnitCostProductCatalog
{
    /// <summary>Группирует карточки, существующие штрихкоды строк отчёта и ручные SKU новых карточек.</summary>
    /// <param name="catalog">Каталоги маркетплейсов.</param>
    /// <param name="reportItems">Строки отчёта.</param>
    /// <param name="unitCosts">Сохранённые суммы.</param>
    /// <returns>Карточки по артикулам.</returns>
    public static IReadOnlyList<UnitCostCard> Build(
        IReadOnlyCollection<MarketplaceCatalogProduct> catalog,
        IReadOnlyCollection<ProfitabilityResultRow> reportItems,
        IReadOnlyCollection<UnitCostEntry> unitCosts)
    {
        CardBuilder builder = new();
        foreach (ProfitabilityResultRow row in reportItems ?? Array.Empty<ProfitabilityResultRow>())
        {
            // Only barcode rows with a positive NmId become Wildberries cards, keyed by the NmId
            // text, with one size per report barcode.
            foreach (ProfitabilityBarcodeRow barcode in row.BarcodeRows.Where(row => row.NmId > 0))
            {
                CardDraft card = builder.Card(Key(barcode.NmId), MarketplaceKind.Wildberries,
                    barcode.NmId, row.Title, row.VendorCode, row.PhotoUrl);
                builder.AddSize(card, barcode.TechSize, [barcode.Barcode]);
            }
        }

        foreach (MarketplaceCatalogProduct product in catalog)
        {
            // A failed parse leaves cardId at 0, so the card keeps any positive NmId it already
            // has.
            TryGetCardId(product, out long cardId);
            // A numeric ProductId such as "123" gives the same key as a report card for NmId 123,
            // so the two merge into one card.
            CardDraft card = builder.Card(
                string.IsNullOrWhiteSpace(product.ProductId) ? Key(cardId) : product.ProductId.Trim(),
                product.Marketplace, cardId, product.Name, product.VendorCode, product.ImageUrl,
                product.StoreId);
            // Only Ozon variants pass their Id as supply SKU, which makes AddSize match sizes by
            // SKU instead of by barcode.
            foreach (MarketplaceCatalogVariant variant in product.Variants)
                builder.AddSize(card, MarketplaceSizeLabel.Compose(variant.Name, variant.SecondaryName),
                    variant.Barcodes, product.Marketplace == MarketplaceKind.Ozon ? variant.Id : "");
        }

        // Сохранённые суммы без поставки, чей штрихкод ещё не встречался, добавляют
        // WB-размер к карточке по артикулу; уже известный штрихкод второй карточки не создаёт.
        foreach (UnitCostEntry entry in unitCosts.Where(entry =>
            !entry.SupplyId.HasValue && !string.IsNullOrWhiteSpace(entry.Barcode) && entry.NmId > 0))
        {
            // The check covers barcodes of every card added so far, so an entry whose barcode came
            // from the report or catalog adds nothing.
            if (builder.KnowsBarcode(entry.Barcode)) continue;
            // Marketplace stays null and the text fields stay empty unless an earlier source
            // already filled the card with the same NmId key.
            CardDraft card = builder.Card(Key(entry.NmId), null, entry.NmId, "", "", "");
            builder.AddSize(card, "", [entry.Barcode]);
        }

        return builder.Build();
    }

    /// <summary>True, когда удалось получить числовой идентификатор карточки, в том числе из префикса modelKey.</summary>
    public static bool TryGetCardId(MarketplaceCatalogProduct product, out long value) =>
        TryParseId(product.ProductId, out value) || TryParseId(product.PlatformProductId, out value) ||
        TryParseId(ModelKeyPrefix(product.ProductId), out value);

    /// <summary>
    /// Returns the text before the first ':' ("12345:red" gives "12345"); a missing separator or a
    /// leading ':' gives "".
    /// </summary>
    private static string ModelKeyPrefix(string productId)
    {
        string value = productId?.Trim() ?? "";
        int separator = value.IndexOf(':');
        return separator > 0 ? value[..separator] : "";
    }

    /// <summary>
    /// NumberStyles.None accepts digits only, with no sign, spaces or group separators after the
    /// trim, and zero is rejected, so a true result always means a positive id.
    /// </summary>
    private static bool TryParseId(string value, out long id) =>
        long.TryParse(value?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out id) && id > 0;

    private static string Key(long nmId) => nmId.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Barcodes are trimmed and upper-cased before lookup, so " ab1" and "AB1" hit the same
    /// dictionary entry.
    /// </summary>
    private static string Normalize(string value) => value?.Trim().ToUpperInvariant() ?? "";

    private sealed class CardBuilder
    {
        private readonly List<CardDraft> _cards = [];
        private readonly Dictionary<string, CardDraft> _byKey = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps each normalized barcode to the first card that added it, and later cards never take
        /// it over.
        /// </summary>
        private readonly Dictionary<string, CardDraft> _byBarcode = new(StringComparer.OrdinalIgnoreCase);

        public bool KnowsBarcode(string barcode) => _byBarcode.ContainsKey(Normalize(barcode));

        public CardDraft Card(string key, MarketplaceKind? marketplace, long nmId,
            string title, string vendorCode, string photoUrl, string storeId = "")
        {
            // Get-or-create by key, ignoring case; new cards are appended to _cards, so cards keep
            // first-seen order until Build sorts them.
            if (!_byKey.TryGetValue(key, out CardDraft card))
            {
                card = new CardDraft { Key = key };
                _byKey[key] = card;
                _cards.Add(card);
            }

            // The first non-null marketplace stays, while NmId takes the latest positive value.
            card.Marketplace ??= marketplace;
            if (nmId > 0) card.NmId = nmId;
            card.Title = FirstNotEmpty(card.Title, title);
            card.VendorCode = FirstNotEmpty(card.VendorCode, vendorCode);
            card.PhotoUrl = FirstNotEmpty(card.PhotoUrl, photoUrl);
            card.StoreId = FirstNotEmpty(card.StoreId, storeId);
            return card;
        }

        public void AddSize(CardDraft card, string sizeLabel, IReadOnlyCollection<string> barcodes,
            string supplySku = "")
        {
            // Blank barcodes are dropped, the rest are trimmed, and duplicates differing only in
            // case collapse to their first spelling.
            string[] values = barcodes.Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // With no usable barcode, no size is created and the label and SKU are ignored.
            if (values.Length == 0) return;
            // In SKU mode the size is found by equal normalized SupplySku; otherwise it is the
            // first size that any incoming barcode already belongs to on this card.
            SizeDraft size = supplySku.Length > 0
                ? card.Sizes.FirstOrDefault(found => Normalize(found.SupplySku) == Normalize(supplySku))
                : values.Select(value => card.SizeByBarcode.GetValueOrDefault(Normalize(value))).FirstOrDefault(found => found != null);
            if (size == null) { size = new SizeDraft(); card.Sizes.Add(size); }
            foreach (string barcode in values)
            {
                // Without a SKU, a barcode joins this size only if the card has not yet mapped it,
                // so a barcode already held by another size stays there. With a SKU, it is always
                // listed, so it can appear in two sizes of one card.
                if (supplySku.Length > 0 || card.SizeByBarcode.TryAdd(Normalize(barcode), size))
                    if (!size.Barcodes.Contains(barcode, StringComparer.OrdinalIgnoreCase))
                        size.Barcodes.Add(barcode);
                // In SKU mode this maps a barcode not yet seen on the card, while an existing
                // mapping keeps its first size.
                card.SizeByBarcode.TryAdd(Normalize(barcode), size);
                _byBarcode.TryAdd(Normalize(barcode), card);
            }
            // Label and SKU are set once: for example, report label "42" stays when a catalog
            // variant labelled "M" later matches the same barcode.
            if (size.SizeLabel.Length == 0 && !string.IsNullOrWhiteSpace(sizeLabel))
                size.SizeLabel = sizeLabel.Trim();
            if (size.SupplySku.Length == 0 && !string.IsNullOrWhiteSpace(supplySku))
                size.SupplySku = supplySku.Trim();
        }

        /// <summary>
        /// Sizes are ordered by label through NaturalOzonSizeComparer, then by first barcode. The
        /// barcode lists are copied to arrays, so the output does not share the drafts' lists.
        /// </summary>
        public IReadOnlyList<UnitCostCard> Build() => _cards
            .OrderBy(card => card.Title, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(card => card.VendorCode, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(card => card.NmId)
            .ThenBy(card => card.Key, StringComparer.OrdinalIgnoreCase)
            .Select(card => new UnitCostCard
            {
                Key = card.Key, Marketplace = card.Marketplace, StoreId = card.StoreId, NmId = card.NmId,
                Title = card.Title, VendorCode = card.VendorCode, PhotoUrl = card.PhotoUrl,
                Sizes = card.Sizes.OrderBy(size => size.SizeLabel, NaturalOzonSizeComparer.Instance)
                    .ThenBy(size => size.Barcodes.FirstOrDefault() ?? "", StringComparer.OrdinalIgnoreCase)
                    .Select(size => new UnitCostCardSize
                    {
                        SizeLabel = size.SizeLabel, Barcodes = size.Barcodes.ToArray(), SupplySku = size.SupplySku
                    })
                    .ToArray()
            })
            .ToArray();

        /// <summary>
        /// Keeps the current value once it is non-empty; otherwise takes the trimmed incoming
        /// value, and a blank incoming value leaves current unchanged.
        /// </summary>
        private static string FirstNotEmpty(string current, string incoming) =>
            current.Length > 0 || string.IsNullOrWhiteSpace(incoming) ? current : incoming.Trim();
    }

    private sealed class CardDraft
    {
        public string Key { get; init; } = "";
        public MarketplaceKind? Marketplace { get; set; }
        public string StoreId { get; set; } = "";
        public long NmId { get; set; }
        public string Title { get; set; } = "";
        public string VendorCode { get; set; } = "";
        public string PhotoUrl { get; set; } = "";
        public List<SizeDraft> Sizes { get; } = [];
        /// <summary>
        /// Maps a normalized barcode to its size within this card only; barcodes across cards are
        /// tracked by the builder's _byBarcode.
        /// </summary>
        public Dictionary<string, SizeDraft> SizeByBarcode { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class SizeDraft
    {
        public string SizeLabel { get; set; } = "";
        public List<string> Barcodes { get; } = [];
        public string SupplySku { get; set; } = "";
    }
}
