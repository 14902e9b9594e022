namespace SelmeBex.Domain.Profitability
{
    /// <summary>
    /// Комиссия Wildberries по одной карточной категории (предмету).
    /// Доли заданы в дробях (13% → 0.13); ставка зависит от выбранной схемы работы.
    /// </summary>
    public sealed record WbCategoryCommission
    {
        public int ParentId { get; init; }

        public string ParentName { get; init; } = "";

        public int SubjectId { get; init; }

        public string SubjectName { get; init; } = "";

        public decimal FbwCommissionRate { get; init; }

        public decimal FbsCommissionRate { get; init; }

        public decimal FbsExpressCommissionRate { get; init; }

        public decimal PickupCommissionRate { get; init; }

        public string DisplayName => $"{ParentName} → {SubjectName}";

        /// <summary>
        /// Ставка по схеме калькулятора юнит-экономики: 0 — FBO/FBW, 1 — FBS, 2 — Экспресс FBS, 3 — ПВЗ.
        /// </summary>
        public decimal GetCommissionRate(int schemeIndex) => schemeIndex switch
        {
            1 => FbsCommissionRate,
            2 => FbsExpressCommissionRate,
            3 => PickupCommissionRate,
            _ => FbwCommissionRate
        };
    }
}
