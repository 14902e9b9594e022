/*
 * Wraps a promotion campaign, its diagnostics and its automation setting as one selectable row in
 * the bulk campaign list. Only IsSelected is mutable and raises PropertyChanged. The display texts
 * are computed from the campaign on each read.
 */
using SelmeBex.Domain.Promotion;

namespace SelmeBex.ViewModels;

public sealed class WbBulkCampaignRow(
    PromotionCampaign campaign,
    IReadOnlyCollection<PromotionCampaignDiagnostic> diagnostics,
    PromotionAutomationSetting automation) : System.ComponentModel.INotifyPropertyChanged
{
    private bool _isSelected;

    public PromotionCampaign Campaign { get; } = campaign;
    public IReadOnlyCollection<PromotionCampaignDiagnostic> Diagnostics { get; } = diagnostics;
    public PromotionAutomationSetting Automation { get; } = automation;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new(nameof(IsSelected)));
        }
    }

    public string CampaignIdText => Campaign.Id.ToString();

    public string Name => Campaign.Name;

    /// <summary>
    /// Known statuses get a fixed label. Any other value falls back to the enum name.
    /// </summary>
    public string StatusText => Campaign.Status switch
    {
        PromotionCampaignStatus.Deleted => "Удалена",
        PromotionCampaignStatus.Ready => "Готова",
        PromotionCampaignStatus.Finished => "Завершена",
        PromotionCampaignStatus.Active => "Активна",
        PromotionCampaignStatus.Paused => "Пауза",
        _ => Campaign.Status.ToString()
    };

    public string TypeText => Campaign.BidType + " · " + Campaign.PaymentType;

    /// <summary>
    /// Ids come from both the campaign's NmIds and its product bids. Values of zero or less are
    /// dropped, duplicates are removed, and at most the first eight are listed. For example, NmIds
    /// 5 and 7 with bid ids 7 and 0 give "5, 7".
    /// </summary>
    public string ProductsText => string.Join(", ", Campaign.NmIds
        .Concat(Campaign.ProductBids.Select(product => product.NmId))
        .Where(nmId => nmId > 0)
        .Distinct()
        .Take(8));

    /// <summary>
    /// True when at least one diagnostic has Conflict severity. Warnings alone leave it false.
    /// </summary>
    public bool HasConflict => Diagnostics.Any(item => item.Severity == PromotionCampaignDiagnosticSeverity.Conflict);

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}
