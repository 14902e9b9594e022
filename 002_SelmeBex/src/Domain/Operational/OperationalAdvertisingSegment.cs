namespace SelmeBex.Domain.Operational;

/// <summary>Рекламные разделы; кампания может относиться к нескольким сразу.</summary>
[Flags]
public enum OperationalAdvertisingSegment
{
    None = 0,
    WbUnified = 1,
    WbManual = 2,
    WbCpc = 4,
    WbManualSearch = 8,
    WbManualRecommendations = 16,
    OzonSearch = 32,
    OzonSearchAndRecommendations = 64,
    OzonPayPerOrder = 128
}
