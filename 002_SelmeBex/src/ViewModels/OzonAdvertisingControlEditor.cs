/*
 * Wraps an Ozon advertising control setting together with its campaign row so the setting can be
 * edited. The constructor turns the setting's kind into a list index and joins its SKUs into one
 * text. Build returns a copy of the setting that carries the edited index and SKU text. The kind
 * is taken from the index only when the campaign's payment type is "CPO"; any other campaign keeps
 * its stored kind.
 */
using SelmeBex.Domain.Promotion;

namespace SelmeBex.ViewModels;

public sealed class OzonAdvertisingControlEditor
{
    private readonly OzonAdvertisingControlSetting setting;

    private readonly PromotionCampaignProfitRow campaign;

    public OzonAdvertisingControlEditor(
        OzonAdvertisingControlSetting setting,
        PromotionCampaignProfitRow campaign)
    {
        this.setting = setting;
        this.campaign = campaign;
        // Any kind other than the two order kinds maps to -1, which leaves nothing selected; Build
        // turns an index outside 0 and 1 back into Unknown.
        OrderKindIndex = this.setting.Kind switch
        {
            OzonAdvertisingControlKind.SelectedOrderProducts => 0,
            OzonAdvertisingControlKind.AllOrderProducts => 1,
            _ => -1
        };
        SkusText = string.Join(", ", this.setting.ControlledSkus);
    }

    public string Title => campaign.CampaignName;

    public string StoreText => campaign.StoreName + " · " + campaign.CampaignIdText;

    public bool IsOrderPromotion => campaign.PaymentType == "CPO";

    public int OrderKindIndex { get; set; }

    public string SkusText { get; set; }

    public OzonAdvertisingControlSetting Build()
    {
        // The with-expression builds a new setting, so the one held by the editor stays as loaded.
        var result = setting with
        {
            Kind = IsOrderPromotion
                ? OrderKindIndex switch
                {
                    0 => OzonAdvertisingControlKind.SelectedOrderProducts,
                    1 => OzonAdvertisingControlKind.AllOrderProducts,
                    _ => OzonAdvertisingControlKind.Unknown
                }
                : setting.Kind,
            ControlledSkus = SkusText.Split(
                [',', ';', ' ', '\r', '\n'],
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        };
        // The SKU text is split on commas, semicolons, spaces and line breaks, and empty pieces
        // are dropped: "A1; B2" followed by a newline and "C3" gives three SKUs.
        return result;
    }
}
