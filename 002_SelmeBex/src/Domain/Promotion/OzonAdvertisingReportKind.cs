/*
 * Names the kinds of Ozon advertising report the program distinguishes.
 */
namespace SelmeBex.Domain.Promotion;

public enum OzonAdvertisingReportKind
{
    CpcProducts,
    AllSku,
    OrderPayment,
    CampaignTotals,
    SearchQueries,
    AllSkuOrders
}
