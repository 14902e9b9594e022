/*
 * Kinds of field in a supply template, from read-only to yes/no.
 */
namespace SelmeBex.Domain.SupplyExcel;

public enum SupplyTemplateFieldKind
{
    ReadOnly,
    Photo,
    Text,
    Price,
    Url,
    YesNo
}
