namespace SelmeBex.Domain.Profitability
{
    /// <summary>
    /// Комиссия Ozon по одной категории товара.
    /// Доли заданы в дробях (15% → 0.15); ставка зависит от выбранной схемы работы.
    /// </summary>
    public sealed record OzonCategoryCommission
    {
        /// <summary>Идентификатор категории верхнего уровня (description_category_id).</summary>
        public long DescriptionCategoryId { get; init; }

        /// <summary>Идентификатор типа товара в категории, передаётся при расчёте комиссии (type_id).</summary>
        public long TypeId { get; init; }

        /// <summary>Название типа товара.</summary>
        public string Name { get; init; } = "";

        /// <summary>Полный путь категории, например «Электроника → Смартфоны».</summary>
        public string Path { get; init; } = "";

        /// <summary>Ставка FBO (стандартная схема), доля. Может отсутствовать для FBS-категорий.</summary>
        public decimal? FboCommissionRate { get; init; }

        /// <summary>Ставка FBS, доля. Может отсутствовать для FBO-категорий.</summary>
        public decimal? FbsCommissionRate { get; init; }

        /// <summary>Ставка rFBS, доля; если маркетплейс её не прислал — rFBS считается по FBS.</summary>
        public decimal? RfbsCommissionRate { get; init; }

        /// <summary>Ставка эквайринга, доля.</summary>
        public decimal? AcquiringRate { get; init; }

        /// <summary>Последняя миля FBO, ₽ за заказ.</summary>
        public decimal? FboLastMileAmount { get; init; }

        /// <summary>Последняя миля FBS, ₽ за заказ.</summary>
        public decimal? FbsLastMileAmount { get; init; }

        /// <summary>
        /// A blank or whitespace Path falls back to Name.
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(Path) ? Name : Path;

        /// <summary>
        /// Ставка по схеме калькулятора юнит-экономики: 0 — FBO, 1 — Экспресс FBS, 2 — rFBS.
        /// Если ставка схемы отсутствует, берётся ставка соседней схемы.
        /// </summary>
        public decimal? GetCommissionRate(int schemeIndex) => schemeIndex switch
        {
            1 => FbsCommissionRate ?? FboCommissionRate,
            2 => RfbsCommissionRate ?? FbsCommissionRate ?? FboCommissionRate,
            _ => FboCommissionRate ?? FbsCommissionRate
        };

        /// <summary>Последняя миля по схеме калькулятора (0 — FBO, 1 — Экспресс FBS, 2 — rFBS).</summary>
        public decimal? GetLastMileAmount(int schemeIndex) => schemeIndex switch
        {
            1 => FbsLastMileAmount ?? FboLastMileAmount,
            2 => null,
            _ => FboLastMileAmount ?? FbsLastMileAmount
        };
    }
}
