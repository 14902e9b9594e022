/*
 * Binds one advertising-table cell to a promotion campaign row and computes, on each read, the
 * visibilities, tooltip and action permissions that the cell template shows. Every derived member
 * is a getter over init-only inputs, so this class raises no change notifications of its own; a
 * changed campaign needs a new cell. ShowsCampaignAction gates the status, settings, marketplace
 * and action visibilities. CanOpenCampaign feeds CanChangeCampaignState, which in turn gates the
 * start and stop visibilities.
 */
using Microsoft.UI.Xaml;
using SelmeBex.Domain.Promotion;

namespace SelmeBex.ViewModels.DataTable;

public sealed class AdvertisingTableCell : DataTableCell
{
    public PromotionCampaignProfitRow? Campaign { get; init; }

    public string BudgetToolTip { get; init; } = "";

    public string MarketplaceShortName { get; init; } = "";

    /// <summary>
    /// Shown only for a campaign with MarketplaceShortName "WB" and Status 4, 9 or 11; a null
    /// Campaign fails the pattern and gives Collapsed.
    /// </summary>
    public Visibility BudgetDepositVisibility =>
        Campaign is { MarketplaceShortName: "WB", Status: 4 or 9 or 11 }
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// A null Campaign short-circuits to Collapsed before the policy is called; otherwise it is
    /// visible if either the weekly budget or the percent may be edited for that marketplace,
    /// payment type and object type.
    /// </summary>
    public Visibility OzonBudgetEditVisibility =>
        Campaign is not null
        && (OzonCampaignBudgetPolicy.CanEditWeeklyBudget(
                Campaign.MarketplaceShortName,
                Campaign.PaymentType,
                Campaign.AdvObjectType)
            || OzonCampaignBudgetPolicy.CanEditPercent(
                Campaign.MarketplaceShortName,
                Campaign.PaymentType,
                Campaign.AdvObjectType))
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// True for any "WB" campaign, or for an "Ozon" campaign paying by "CPC" or "CPO"; a null
    /// Campaign compares unequal and fails the pattern, so it gives false.
    /// </summary>
    public bool CanOpenCampaign =>
        Campaign?.MarketplaceShortName == "WB"
        || (
            Campaign is { MarketplaceShortName: "Ozon", PaymentType: "CPC" or "CPO" }
        );

    /// <summary>
    /// Tests the campaign's own marketplace and a Status of 9 or 11, not the cell's
    /// MarketplaceShortName.
    /// </summary>
    public Visibility WbSettingsVisibility =>
        ShowsCampaignAction
            && Campaign is { MarketplaceShortName: "WB", Status: 9 or 11 }
            ? Visibility.Visible
            : Visibility.Collapsed;

    public bool ShowsCampaignAction { get; init; }

    /// <summary>
    /// The == true comparison turns a null Campaign into false.
    /// </summary>
    public bool CanChangeCampaignState => CanOpenCampaign
        && Campaign?.IsListedCampaign == true;

    public string CampaignStatusText => Campaign?.StatusText ?? "";

    public Visibility CampaignStatusVisibility =>
        ShowsCampaignAction && Campaign is not null
            ? Visibility.Visible
            : Visibility.Collapsed;

    public string CampaignActionToolTip => Campaign?.IsRunningCampaign == true
        ? "Остановить кампанию"
        : "Запустить кампанию";

    /// <summary>
    /// A null Campaign makes both this and the paused check false. For a campaign that can change
    /// state, a true IsRunningCampaign shows this one and a false one shows the paused one.
    /// </summary>
    public Visibility ActiveCampaignActionVisibility =>
        CanChangeCampaignState && Campaign?.IsRunningCampaign == true
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility PausedCampaignActionVisibility =>
        CanChangeCampaignState && Campaign?.IsRunningCampaign == false
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// Reads the cell's MarketplaceShortName, so it works on cells that have no Campaign.
    /// </summary>
    public Visibility WbVisibility =>
        ShowsCampaignAction && MarketplaceShortName == "WB"
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility OzonVisibility =>
        ShowsCampaignAction && MarketplaceShortName == "Ozon"
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility CampaignActionVisibility =>
        ShowsCampaignAction && CanChangeCampaignState
            ? Visibility.Visible
            : Visibility.Collapsed;
}
