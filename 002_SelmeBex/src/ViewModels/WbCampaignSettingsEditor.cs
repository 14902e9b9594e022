/*
 * Holds the editable state of one promotion campaign for a bound view: its name, placement zones,
 * product list and budget deposit inputs. The constructor records the campaign's product IDs and
 * placements as a baseline. It then fills the product rows and the list of catalog products not
 * yet in the campaign. Adding or removing a product changes the rows and rebuilds the available
 * list. BuildProductUpdate diffs the rows against the baseline. Commit takes a new campaign,
 * resets the baseline and rebuilds both lists. Every setter that feeds CanSave raises a change
 * notification for it.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SelmeBex.Domain.Promotion;

namespace SelmeBex.ViewModels;

public sealed class WbCampaignSettingsEditor : INotifyPropertyChanged
{
    private readonly List<WbCampaignProductOption> _catalog = new();
    /// <summary>
    /// Baseline for BuildProductUpdate: the positive IDs from NmIds and ProductBids, taken at
    /// construction and replaced on each Commit.
    /// </summary>
    private readonly HashSet<long> _originalNmIds;
    private PromotionCampaign _campaign;
    private PromotionCampaignProfitRow _metrics;
    private string _campaignName;
    private bool _searchPlacement;
    private bool _recommendationsPlacement;
    /// <summary>
    /// Placement baseline; set from the inferred values at construction and from the current
    /// toggles at Commit.
    /// </summary>
    private bool _originalSearchPlacement;
    private bool _originalRecommendationsPlacement;
    private WbCampaignProductOption? _selectedProductToAdd;
    /// <summary>
    /// Shown until ApplyBudget replaces it.
    /// </summary>
    private string _campaignBudgetText = "Загружаю бюджет кампании…";
    private string _budgetStatusText = "";
    private double _depositAmountRubles = 1_000;
    private int _budgetSourceIndex;

    public WbCampaignSettingsEditor(
        PromotionCampaign campaign,
        PromotionCampaignProfitRow metrics,
        IEnumerable<WbCampaignProductOption>? catalog = null)
    {
        _campaign = campaign;
        _metrics = metrics;
        _campaignName = campaign.Name;
        (_searchPlacement, _recommendationsPlacement) = ResolvePlacements(campaign, metrics);
        _originalSearchPlacement = _searchPlacement;
        _originalRecommendationsPlacement = _recommendationsPlacement;
        _originalNmIds = campaign.NmIds
            .Concat(campaign.ProductBids.Select(row => row.NmId))
            .Where(nmId => nmId > 0)
            .ToHashSet();
        // A null catalog counts as empty; the sequence is enumerated once into the private list.
        foreach (WbCampaignProductOption product in catalog ?? Array.Empty<WbCampaignProductOption>())
        {
            _catalog.Add(product);
        }

        // ReplaceProducts must run first, because RefreshAvailableProducts leaves out IDs already
        // in CampaignProducts.
        ReplaceProducts();
        RefreshAvailableProducts();
    }

    public ObservableCollection<WbCampaignProductEditorRow> CampaignProducts { get; } = [];
    public ObservableCollection<WbCampaignProductOption> AvailableProducts { get; } = [];

    public PromotionCampaign Campaign => _campaign;

    public PromotionCampaignProfitRow Metrics
    {
        get => _metrics;
        private set => SetField(ref _metrics, value);
    }

    public string CampaignName
    {
        get => _campaignName;
        set
        {
            // Null becomes "", so CanSave can call Trim without a null check.
            if (SetField(ref _campaignName, value ?? ""))
            {
                OnPropertyChanged(nameof(CanSave));
            }
        }
    }

    public bool SearchPlacement
    {
        get => _searchPlacement;
        set
        {
            if (SetField(ref _searchPlacement, value))
            {
                OnPropertyChanged(nameof(CanSave));
            }
        }
    }

    public bool RecommendationsPlacement
    {
        get => _recommendationsPlacement;
        set
        {
            if (SetField(ref _recommendationsPlacement, value))
            {
                OnPropertyChanged(nameof(CanSave));
            }
        }
    }

    public WbCampaignProductOption? SelectedProductToAdd
    {
        get => _selectedProductToAdd;
        set => SetField(ref _selectedProductToAdd, value);
    }

    public string CampaignBudgetText
    {
        get => _campaignBudgetText;
        private set => SetField(ref _campaignBudgetText, value);
    }

    public string BudgetStatusText
    {
        get => _budgetStatusText;
        private set => SetField(ref _budgetStatusText, value);
    }

    public double DepositAmountRubles
    {
        get => _depositAmountRubles;
        // NaN and infinities become 0 and negatives clamp to 0; for example -5 is stored as 0.
        set => SetField(ref _depositAmountRubles, double.IsFinite(value) ? Math.Max(0, value) : 0);
    }

    public int BudgetSourceIndex
    {
        get => _budgetSourceIndex;
        // Clamped to the three arms of DepositSource; 7 is stored as 2, which maps to Bonus.
        set => SetField(ref _budgetSourceIndex, Math.Clamp(value, 0, 2));
    }

    public string CampaignIdText => $"ID {_campaign.Id}";
    public string TypeText => Metrics.TypeText;
    /// <summary>
    /// Only status 11 counts as paused; every other status shows as active.
    /// </summary>
    public bool IsPaused => _campaign.Status == 11;
    public string StatusBadgeText => IsPaused ? "На паузе" : "Активна";
    public bool IsUnifiedBid => string.Equals(_campaign.BidType, "unified", StringComparison.OrdinalIgnoreCase);
    public string BidHelpText => IsUnifiedBid
        ? "Единая ставка применяется ко всем зонам показа выбранного товара."
        : "Для ручной кампании ставки Поиска и Полок задаются отдельно для каждого товара.";

    /// <summary>
    /// Both checks ignore case, so "Manual" with "CPM" still allows editing.
    /// </summary>
    public bool CanEditPlacements =>
        string.Equals(_campaign.BidType, "manual", StringComparison.OrdinalIgnoreCase) &&
        string.Equals(_campaign.PaymentType, "cpm", StringComparison.OrdinalIgnoreCase);

    public string PlacementHelpText => CanEditPlacements
        ? "Зоны показа доступны для ручной CPM-кампании."
        : "Для Единой РК или оплаты CPC зоны показа задаёт Wildberries.";

    /// <summary>
    /// A name of only spaces trims to length 0 and blocks saving. When placements are editable, at
    /// least one zone must be on.
    /// </summary>
    public bool CanSave =>
        CampaignName.Trim().Length is >= 1 and <= 100 &&
        CampaignProducts.Count is >= 1 and <= 50 &&
        (!CanEditPlacements || SearchPlacement || RecommendationsPlacement);

    public bool OriginalSearchPlacement => _originalSearchPlacement;
    public bool OriginalRecommendationsPlacement => _originalRecommendationsPlacement;

    public PromotionBudgetSource DepositSource =>
        BudgetSourceIndex switch
        {
            1 => PromotionBudgetSource.Netting,
            2 => PromotionBudgetSource.Bonus,
            _ => PromotionBudgetSource.Account
        };

    /// <summary>
    /// The name is written to the field directly, so its notification is raised explicitly below.
    /// Rows are rebuilt from the new campaign, so any unsaved additions are dropped. The placement
    /// baseline comes from the current toggles, not from the campaign.
    /// </summary>
    public void Commit(PromotionCampaign campaign)
    {
        _campaign = campaign;
        _campaignName = campaign.Name;
        _originalSearchPlacement = SearchPlacement;
        _originalRecommendationsPlacement = RecommendationsPlacement;
        _originalNmIds.Clear();
        foreach (long nmId in campaign.NmIds
            .Concat(campaign.ProductBids.Select(row => row.NmId))
            .Where(id => id > 0))
        {
            _originalNmIds.Add(nmId);
        }

        ReplaceProducts();
        RefreshAvailableProducts();
        OnPropertyChanged(nameof(Campaign));
        OnPropertyChanged(nameof(CampaignName));
        OnPropertyChanged(nameof(CampaignIdText));
        OnPropertyChanged(nameof(IsUnifiedBid));
        OnPropertyChanged(nameof(BidHelpText));
        OnPropertyChanged(nameof(IsPaused));
        OnPropertyChanged(nameof(StatusBadgeText));
        OnPropertyChanged(nameof(CanSave));
    }

    /// <summary>
    /// A copy made with the record's with-expression. Placement types change only when they are
    /// editable; otherwise the existing metrics value is kept.
    /// </summary>
    public PromotionCampaignProfitRow BuildUpdatedMetrics() =>
        Metrics with
        {
            CampaignName = CampaignName.Trim(),
            Status = _campaign.Status,
            PlacementTypes = CanEditPlacements ? BuildPlacementTypes() : Metrics.PlacementTypes
        };

    /// <summary>
    /// TypeText reads from Metrics, so it is re-raised here by hand.
    /// </summary>
    public void UpdateMetrics(PromotionCampaignProfitRow metrics)
    {
        Metrics = metrics;
        OnPropertyChanged(nameof(TypeText));
        OnPropertyChanged(nameof(IsPaused));
        OnPropertyChanged(nameof(StatusBadgeText));
    }

    /// <summary>
    /// Set difference in both directions. For example, baseline {1, 2} and rows {2, 3} give
    /// AddNmIds [3] and DeleteNmIds [1].
    /// </summary>
    public PromotionCampaignProductUpdate BuildProductUpdate()
    {
        HashSet<long> current = CampaignProducts.Select(row => row.NmId).ToHashSet();
        return new PromotionCampaignProductUpdate
        {
            CampaignId = _campaign.Id,
            AddNmIds = current.Except(_originalNmIds).ToArray(),
            DeleteNmIds = _originalNmIds.Except(current).ToArray()
        };
    }

    public IReadOnlyCollection<long> CurrentNmIds => CampaignProducts.Select(row => row.NmId).ToArray();

    /// <summary>
    /// Ignores a null selection, a product already present, and a list already at 50, the same
    /// upper bound CanSave checks.
    /// </summary>
    public void AddSelectedProduct()
    {
        WbCampaignProductOption? option = SelectedProductToAdd;
        if (option is null ||
            CampaignProducts.Any(row => row.NmId == option.NmId) ||
            CampaignProducts.Count >= 50)
        {
            return;
        }

        CampaignProducts.Add(new WbCampaignProductEditorRow(option.NmId, option.Name));
        SelectedProductToAdd = null;
        RefreshAvailableProducts();
        OnPropertyChanged(nameof(CanSave));
    }

    /// <summary>
    /// Never removes the last product. An ID that isn't in the list leaves the rows unchanged but
    /// still refreshes and notifies.
    /// </summary>
    public void RemoveProduct(long nmId)
    {
        if (CampaignProducts.Count <= 1)
        {
            return;
        }

        WbCampaignProductEditorRow? row = CampaignProducts.FirstOrDefault(row => row.NmId == nmId);
        if (row is not null)
        {
            CampaignProducts.Remove(row);
        }

        RefreshAvailableProducts();
        OnPropertyChanged(nameof(CanSave));
    }

    public void ApplyBudget(PromotionCampaignBudget budget)
    {
        // A positive total is shown with two decimals and group separators in the current culture.
        CampaignBudgetText = budget.TotalRubles <= 0
            ? "Текущий бюджет кампании: 0 ₽. Для запуска пополните бюджет."
            : $"Текущий бюджет кампании: {budget.TotalRubles:N2} ₽";
        BudgetStatusText = "";
    }

    public void SetBudgetStatus(string status)
    {
        BudgetStatusText = status ?? "";
    }

    /// <summary>
    /// Search comes first, then recommendations. The list can be empty; CanSave refuses saving that
    /// only when placements are editable.
    /// </summary>
    private IReadOnlyCollection<string> BuildPlacementTypes()
    {
        var values = new List<string>(2);
        if (SearchPlacement)
        {
            values.Add("search");
        }

        if (RecommendationsPlacement)
        {
            values.Add("recommendations");
        }

        return values;
    }

    /// <summary>
    /// Metrics values are trimmed and matched ignoring case, and the singular "recommendation" is
    /// also accepted. A positive bid on any product also switches a zone on. For example, empty
    /// PlacementTypes with all bids at 0 gives (true, false) through the default below.
    /// </summary>
    private static (bool Search, bool Recommendations) ResolvePlacements(
        PromotionCampaign campaign,
        PromotionCampaignProfitRow metrics)
    {
        HashSet<string> values = metrics.PlacementTypes.Select(value => value.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        bool search = values.Contains("search") || campaign.ProductBids.Any(product => product.SearchBidKopecks > 0);
        bool recommendations = values.Contains("recommendations") || values.Contains("recommendation") ||
            campaign.ProductBids.Any(product => product.RecommendationsBidKopecks > 0);
        if (!search && !recommendations)
        {
            search = true;
        }

        return (search, recommendations);
    }

    /// <summary>
    /// Each name is looked up in the metrics products first, then in the catalog. If both miss, the
    /// name is null and the row's DisplayName falls back to the ID.
    /// </summary>
    private void ReplaceProducts()
    {
        CampaignProducts.Clear();
        foreach (long nmId in CurrentOrOriginalNmIds())
        {
            string? name = Metrics.Products.FirstOrDefault(product => product.NmId == nmId)?.Name
                ?? _catalog.FirstOrDefault(product => product.NmId == nmId)?.Name;
            CampaignProducts.Add(new WbCampaignProductEditorRow(nmId, name));
        }
    }

    /// <summary>
    /// Positive IDs only, without duplicates, in ascending order, so the rows have a stable order.
    /// </summary>
    private IEnumerable<long> CurrentOrOriginalNmIds() => _campaign.NmIds
        .Concat(_campaign.ProductBids.Select(row => row.NmId))
        .Where(nmId => nmId > 0)
        .Distinct()
        .OrderBy(nmId => nmId);

    /// <summary>
    /// Keeps the catalog's order and leaves out every ID already in a row.
    /// </summary>
    private void RefreshAvailableProducts()
    {
        var taken = CampaignProducts.Select(row => row.NmId).ToHashSet();
        AvailableProducts.Clear();
        foreach (WbCampaignProductOption product in _catalog.Where(item => !taken.Contains(item.NmId)))
        {
            AvailableProducts.Add(product);
        }
    }

    /// <summary>
    /// Returns true only when the value changed, so callers raise dependent notifications like
    /// CanSave only on a real change.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// DisplayName is computed once in the constructor; with a blank name it shows only the ID.
/// </summary>
public class WbCampaignProductOption
{
    public WbCampaignProductOption(long nmId, string? name)
    {
        NmId = nmId;
        Name = name;
        DisplayName = string.IsNullOrWhiteSpace(name)
            ? $"nmID {nmId}"
            : $"{name} · nmID {nmId}";
    }

    public long NmId { get; }
    public string? Name { get; }
    public string DisplayName { get; }
}

/// <summary>
/// Adds no members; it gives the campaign's product rows a type of their own, separate from catalog
/// options.
/// </summary>
public sealed class WbCampaignProductEditorRow : WbCampaignProductOption
{
    public WbCampaignProductEditorRow(long nmId, string? name)
        : base(nmId, name)
    {
    }
}
