/*
 * Drives an editor for one advertising campaign's weekly spending limit and order percentage,
 * starting from a PromotionCampaignProfitRow and saving through OzonAdvertisingBudgetService. The
 * constructor uses OzonCampaignBudgetPolicy to decide which of the two fields are editable.
 * LoadAsync must run before a percent can be submitted, because only ShowLimits sets _limitsReady.
 * Limits arrive either as a fixed list, shown as OzonPercentOption buttons that call back into
 * ChoosePercent, or as a minimum for free entry. SubmitAsync saves the budget, then the percent,
 * and after success locks the form.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using SelmeBex.Domain.Promotion;
using SelmeBex.Services.Advertising;

namespace SelmeBex.ViewModels;

public sealed class OzonCampaignBudgetEditorViewModel : INotifyPropertyChanged
{
    private readonly OzonAdvertisingBudgetService service;
    private readonly PromotionCampaignProfitRow campaign;
    private readonly CultureInfo _numbers = CultureInfo.InvariantCulture;
    private string _weeklyBudgetText, _percentText;
    /// <summary>
    /// _submissionFinished stays true after a successful save so CanEdit stays false. _usesChoices
    /// selects between list validation and minimum-based validation against _minimum.
    /// </summary>
    private bool _isBusy, _submissionFinished, _limitsReady, _usesChoices;
    private int _minimum;

    public OzonCampaignBudgetEditorViewModel(OzonAdvertisingBudgetService service, PromotionCampaignProfitRow campaign)
    {
        this.service = service; this.campaign = campaign;
        // Existing values are shown truncated to whole numbers, e.g. 1500.75 becomes "1500"; zero
        // or negative leaves the box empty.
        _weeklyBudgetText = campaign.WeeklyBudget > 0 ? decimal.Truncate(campaign.WeeklyBudget).ToString(CultureInfo.InvariantCulture) : "";
        _percentText = campaign.BidPercent > 0 ? decimal.Truncate(campaign.BidPercent).ToString(CultureInfo.InvariantCulture) : "";
        StoreId = campaign.StoreId; CampaignId = campaign.CampaignIdOverride;
        WeeklyBudget = campaign.WeeklyBudget; BidPercent = campaign.BidPercent;
        ShowsWeeklyBudget = OzonCampaignBudgetPolicy.CanEditWeeklyBudget(campaign.MarketplaceShortName, campaign.PaymentType, campaign.AdvObjectType);
        ShowsPercent = OzonCampaignBudgetPolicy.CanEditPercent(campaign.MarketplaceShortName, campaign.PaymentType, campaign.AdvObjectType);
        PercentChoices = new ObservableCollection<OzonPercentOption>(); CurrentText = ""; MinimumText = ""; Error = ""; Warning = "";
    }

    public string StoreId { get; } public string CampaignId { get; }
    public decimal WeeklyBudget { get; private set; } public decimal BidPercent { get; private set; }
    public string CampaignText => campaign.CampaignName + " · " + campaign.CampaignIdText;
    public string StoreText => campaign.StoreName;
    public string SpentText => "Потрачено за период: " + OzonCampaignBudgetPolicy.BalanceText(campaign.HasMetric(AdvertisingMetricAvailability.Spend), campaign.Spend);
    public bool ShowsWeeklyBudget { get; } public bool ShowsPercent { get; }
    public Visibility WeeklyBudgetVisibility => ShowsWeeklyBudget ? Visibility.Visible : Visibility.Collapsed;
    public ObservableCollection<OzonPercentOption> PercentChoices { get; }
    public string CurrentText { get; private set; } public string MinimumText { get; private set; }
    public Visibility CurrentTextVisibility => CurrentText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility PercentChoicesVisibility => ShowsPercent && PercentChoices.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility PercentEntryVisibility => ShowsPercent && _limitsReady && !_usesChoices ? Visibility.Visible : Visibility.Collapsed;
    public string Hint => !ShowsPercent ? "Это недельный лимит затрат. Деньги в кампанию не переводятся."
        : campaign.AdvObjectType == "ALL_SKU_PROMO" ? "Процент действует на продвижение всех товаров магазина." : "Процент применится к товарам этой оплаты за заказ.";
    public string WeeklyBudgetText { get => _weeklyBudgetText; set { _weeklyBudgetText = value; Changed(); Changed(nameof(CanSubmit)); } }
    public string PercentText { get => _percentText; set { _percentText = value; Changed(); Changed(nameof(CanSubmit)); } }
    public bool IsBusy { get => _isBusy; private set { _isBusy = value; Changed(); Changed(nameof(CanSubmit)); Changed(nameof(CanEdit)); } }
    public bool CanEdit => !IsBusy && !_submissionFinished;
    /// <summary>
    /// At least one field must be usable: non-blank weekly budget text, or, once limits have
    /// loaded, a percent that passes the same policy check SubmitAsync applies.
    /// </summary>
    public bool CanSubmit => CanEdit && ((ShowsWeeklyBudget && WeeklyBudgetText.Trim().Length > 0)
            || (ShowsPercent && _limitsReady && AllowedPercentSelected()));
    public string Error { get; private set; } public string Warning { get; private set; }
    public event PropertyChangedEventHandler? PropertyChanged; public bool Saved { get; private set; }

    /// <summary>
    /// ALL_SKU_PROMO campaigns take the policy's fixed list, with the row's own percent as current
    /// and no service call. Other campaigns ask the service. A failure, including ShowLimits
    /// rejecting the result, lands in Error and leaves _limitsReady false, so the percent cannot be
    /// submitted.
    /// </summary>
    public async Task LoadAsync()
    {
        if (!ShowsPercent)
            return;
        if (campaign.AdvObjectType == "ALL_SKU_PROMO")
        {
            ShowLimits(new OzonOrderPercentLimits(
                BidPercent > 0 ? BidPercent : null,
                0,
                OzonCampaignBudgetPolicy.AllSkuPromoPercents));
            return;
        }

        IsBusy = true;
        try { ShowLimits(await service.ReadOrderPercentAsync(StoreId, CampaignId, campaign.AdvObjectType)); }
        catch (Exception exception) when (exception is not OperationCanceledException) { Error = exception.Message; Changed(nameof(Error)); }
        finally { IsBusy = false; }
    }

    public async Task<bool> SubmitAsync()
    {
        if (!CanSubmit)
            return false;
        Error = "";
        Changed(nameof(Error));
        IsBusy = true;
        try
        {
            // The budget is saved first. If the percent step then throws, the new budget is
            // already stored and WeeklyBudget and Warning reflect it, but Saved stays false.
            if (ShowsWeeklyBudget)
            {
                var rubles = OzonCampaignBudgetPolicy.RequireWeeklyBudgetRubles(WeeklyBudgetText);
                var result = await service.UpdateWeeklyBudgetAsync(StoreId, CampaignId, rubles);
                WeeklyBudget = result.WeeklyBudget;
                Warning = result.Warning;
            }
            if (ShowsPercent)
            {
                if (!_limitsReady)
                    throw new InvalidOperationException("Допустимые проценты ещё не получены.");
                // Validation repeats here and throws InvalidOperationException on rejection, which
                // the catch below turns into Error.
                var percent = _usesChoices ? OzonCampaignBudgetPolicy.RequireAllSkuPercent(PercentText)
                    : OzonCampaignBudgetPolicy.RequireSearchPercent(PercentText, _minimum);
                await service.UpdateOrderPercentAsync(StoreId, CampaignId, campaign.AdvObjectType, percent);
                BidPercent = percent;
            }
            Saved = true;
            _submissionFinished = true;
            return true;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Error = exception.Message;
            return false;
        }
        finally
        {
            // Raising these in finally refreshes Error and Warning on both paths. Clearing IsBusy
            // last re-raises CanEdit and CanSubmit, which then see _submissionFinished.
            Changed(nameof(Error));
            Changed(nameof(Warning));
            IsBusy = false;
        }
    }

    private void ShowLimits(OzonOrderPercentLimits limits)
    {
        // The service's percent wins over the row's BidPercent. When both are zero or missing,
        // current is null and no current line is shown.
        var current = limits.Current is > 0 ? limits.Current : BidPercent > 0 ? (decimal?)BidPercent : null;
        if (current is > 0)
        {
            BidPercent = current.Value;
            CurrentText = "Сейчас: " + Whole(current.Value) + " %";
        }
        if (limits.Choices.Count > 0)
        {
            _usesChoices = true;
            _limitsReady = true;
            // A choice is preselected only when the current percent is whole and in the list. For
            // example, current 7 with choices 5, 7, 10 selects 7, while 7.5 or 8 selects nothing
            // and clears PercentText.
            var selected = current is > 0 && current == decimal.Truncate(current.Value)
                && limits.Choices.Contains((int)current.Value) ? (int)current.Value : 0;
            PercentChoices.Clear();
            foreach (var choice in limits.Choices)
                PercentChoices.Add(new OzonPercentOption(choice, choice == selected, ChoosePercent));
            PercentText = selected > 0 ? selected.ToString(_numbers) : "";
        }
        else
        {
            _minimum = limits.Minimum;
            // A minimum below 1 is treated as unusable. Throwing here skips setting _limitsReady,
            // so the percent stays unsubmittable.
            if (_minimum < 1)
                throw new InvalidOperationException("Ozon не вернул допустимый процент для выбранных товаров.");
            _usesChoices = false;
            _limitsReady = true;
            MinimumText = "Допустимо не ниже " + _minimum.ToString(_numbers) + " %.";
            if (current is > 0)
                PercentText = Whole(current.Value);
        }
        Changed(nameof(CurrentText)); Changed(nameof(CurrentTextVisibility)); Changed(nameof(MinimumText));
        Changed(nameof(PercentChoicesVisibility)); Changed(nameof(PercentEntryVisibility)); Changed(nameof(CanSubmit));
    }

    private void ChoosePercent(OzonPercentOption option)
    {
        // Clicks are ignored while busy or after a save. Otherwise only the clicked option ends up
        // selected, and setting PercentText also refreshes CanSubmit.
        if (!CanEdit)
            return;
        foreach (var item in PercentChoices)
            item.Selected = item == option;
        PercentText = option.Value.ToString(_numbers);
    }

    /// <summary>
    /// Turns the policy's throwing validators into a yes/no test. Only InvalidOperationException
    /// counts as "not allowed"; any other exception propagates out of CanSubmit.
    /// </summary>
    private bool AllowedPercentSelected()
    {
        try
        {
            if (_usesChoices) OzonCampaignBudgetPolicy.RequireAllSkuPercent(PercentText);
            else OzonCampaignBudgetPolicy.RequireSearchPercent(PercentText, _minimum);
            return true;
        }
        catch (InvalidOperationException) { return false; }
    }

    private static string Whole(decimal value) => decimal.Truncate(value).ToString(CultureInfo.InvariantCulture);
    private void Changed([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// One button in the percent list. It keeps its value and selected state and exposes opposite
/// visibilities for the idle and selected looks. Choose hands itself back to the owning editor,
/// which updates every option's selection.
/// </summary>
public sealed class OzonPercentOption(int value, bool selected, Action<OzonPercentOption> choose) : INotifyPropertyChanged
{
    private readonly Action<OzonPercentOption> _choose = choose; private bool _selected = selected;
    public int Value { get; } = value; public string Label { get; } = value.ToString(CultureInfo.InvariantCulture) + " %";
    public bool Selected { get => _selected; set
        {
            // Unchanged assignments raise nothing, so ChoosePercent's loop notifies only options
            // whose state flips. Selected itself is never announced; only the two visibilities
            // are.
            if (_selected == value)
                return;
            _selected = value; Changed(nameof(IdleVisibility)); Changed(nameof(SelectedVisibility));
        } }
    public Visibility IdleVisibility => Selected ? Visibility.Collapsed : Visibility.Visible;
    public Visibility SelectedVisibility => Selected ? Visibility.Visible : Visibility.Collapsed;
    public void Choose() => _choose(this);
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
