using System.ComponentModel;
using ViewModelDataTable = SelmeBex.ViewModels.DataTable;

namespace SelmeBex.ViewModels;

public sealed partial class MarketplaceComparisonViewModel : ViewModelDataTable.IDataTableColumnPresetHost, INotifyPropertyChanged, IDisposable, ViewModelDataTable.IDataTableHost, ViewModelDataTable.IDataTableRowPinHost
{
}
