using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelmeBex.ViewModels.DataTable;
namespace SelmeBex.Controls.DataTable;

/// <summary>
/// Maps a bound <see cref="DataTableCell"/> to its render template.
/// Per-column templates in <see cref="DataTableView.CellTemplates"/> take precedence; otherwise the
/// Pinned region renders <see cref="DataTableView.FrozenCellTemplate"/> and the Scrollable region
/// <see cref="DataTableView.CellTemplate"/>.
/// </summary>
public sealed class DataTableCellTemplateSelector : DataTemplateSelector
{
    /// <summary>Identifies the host whose cell templates this selector resolves.</summary>
    public DataTableView? Owner { get; set; }

    /// <summary>True for the Pinned-region selector, <c>false</c> for the Scrollable region.</summary>
    public bool Frozen { get; set; }

    /// <summary>
    /// The two-argument overload never reads the container, so null only fills the parameter.
    /// </summary>
    protected override DataTemplate? SelectTemplateCore(object item) => SelectTemplateCore(item, null!);

    /// <summary>True when the host resolves a per-column template for <paramref name="cell"/>.</summary>
    internal bool HasKeyedTemplate(DataTableCell cell) => KeyedTemplate(cell) is not null;

    protected override DataTemplate? SelectTemplateCore(object item, DependencyObject container)
    {
        if (Owner is null)
            return null;

        if (item is DataTableCell cell && KeyedTemplate(cell) is { } keyed)
            return keyed;

        // Only the Pinned region tries FrozenCellTemplate. Both regions then fall back to
        // CellTemplate and DefaultCellTemplate, returning null only when all three are unset.
        return (Frozen ? Owner.FrozenCellTemplate : null) ?? Owner.CellTemplate ?? Owner.DefaultCellTemplate;
    }

    /// <summary>
    /// An empty key never matches, a null CellTemplates map compares as not true, and a
    /// non-DataTemplate entry yields null, so the region template is used instead.
    /// </summary>
    private DataTemplate? KeyedTemplate(DataTableCell cell) =>
        Owner is not null && cell.TemplateKey.Length > 0
        && Owner.CellTemplates?.TryGetValue(cell.TemplateKey, out object? template) == true
            ? template as DataTemplate
            : null;
}

/// <summary>
/// Resolves a record's editable detail surface: the consumer's <see cref="DataTableView.RowDetailTemplate"/>,
/// falling back to the host's <see cref="DataTableView.EmptyRowDetailTemplate"/>.
/// </summary>
public sealed class DataTableRowDetailTemplateSelector : DataTemplateSelector
{
    /// <summary>Identifies the host whose detail templates this selector resolves.</summary>
    public DataTableView? Owner { get; set; }

    protected override DataTemplate? SelectTemplateCore(object item) => Resolve();

    protected override DataTemplate? SelectTemplateCore(object item, DependencyObject container) => Resolve();

    private DataTemplate? Resolve() => Owner?.RowDetailTemplate ?? Owner?.EmptyRowDetailTemplate;
}
