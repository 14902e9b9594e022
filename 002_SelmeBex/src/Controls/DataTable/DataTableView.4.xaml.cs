using System.ComponentModel;
using Microsoft.UI.Xaml.Controls;

namespace SelmeBex.Controls.DataTable;

public sealed partial class DataTableView : UserControl, INotifyPropertyChanged
{
}
