using System;
using System.Buffers;
using System.ComponentModel;
using System.Text.Json;
using System.Threading.Channels;
using System.IO.Compression;
using ClosedXML.Excel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media.Imaging;
using SelmeBex.Domain.Insights;
using SelmeBex.Domain.Imports;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Profitability;
using SelmeBex.Services.Analytics;
using SelmeBex.Services.Catalog;
using SelmeBex.Services.Support;
using SelmeBex.Services.Imports;
using SelmeBex.Services.Ozon;
using SelmeBex.Services.Wildberries;
using SelmeBex.UI.Resources;
using SelmeBex.UI.Formatting;
using System.Net.Http.Headers;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using ViewModelDataTable = SelmeBex.ViewModels.DataTable;
using WorkbookDataTable = SelmeBex.Domain.Insights.DataTable;

namespace SelmeBex.ViewModels;

public sealed partial class MarketplaceComparisonViewModel : ViewModelDataTable.IDataTableColumnPresetHost, INotifyPropertyChanged, IDisposable, ViewModelDataTable.IDataTableHost, ViewModelDataTable.IDataTableRowPinHost
{
    /// <summary>
    /// Pairs a product title with its metric. Revenue and Profit are read from the metric on each
    /// access rather than copied when the item is built.
    /// </summary>
    private sealed class DashboardProductExportItem
    {
        public DashboardProductExportItem(string productTitle, MarketplaceProductMetric metric)
        {
            // A null title is stored as an empty string, so the title is never null.
            ProductTitle = productTitle ?? string.Empty;
            // A null metric throws here, so Revenue and Profit can read it without null checks.
            Metric = metric ?? throw new ArgumentNullException(nameof(metric));
        }

        public string ProductTitle { get; }
        public MarketplaceProductMetric Metric { get; }
        public decimal Revenue => Metric.Revenue;
        public decimal Profit => Metric.Profit;
    }

}
