using System;
using System.Collections.Generic;
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Services.Api;

/// <summary>Порция тела ответа v1.6 day-report для декоратора (их несколько за один пересчёт).</summary>
public sealed record OzonAccrualDayPayload(string Json, DateOnly FallbackDate);

/// <summary>Агрегаты finance-начислений и платное хранение из day-report JSON.</summary>
public sealed record OzonAccrualIngestResult(
    IReadOnlyDictionary<OzonFinanceKey, OzonFinanceAggregate> Aggregates,
    IReadOnlyList<OzonPaidStorageRecord> StorageRows,
    string CurrencyCode);
