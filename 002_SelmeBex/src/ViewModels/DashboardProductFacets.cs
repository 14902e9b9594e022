/*
 * Groups a product's brand, category and article into one value-equal key.
 */
using SelmeBex.Domain.Catalog;

namespace SelmeBex.ViewModels;

internal readonly record struct DashboardProductFacets(string Brand, string Category, string Article);
