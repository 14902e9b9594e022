/*
 * Saves the dashboard layout as a view: copy the active view, capture the current layout into it,
 * merge it into the stored customization, persist it, then rebuild the view list.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using SelmeBex.Domain.Insights;
using SelmeBex.ViewModels.DataTable;

namespace SelmeBex.ViewModels;

public sealed partial class MarketplaceComparisonViewModel : IDataTableColumnPresetHost, INotifyPropertyChanged, IDisposable, IDataTableHost, IDataTableRowPinHost
{
    private enum ReportWorkspace
    {
        None,
        Dashboard,
        Products
    }

    /// <summary>
    /// Saves the current dashboard layout, either as a new view or over the active one.
    /// </summary>
    private async Task SaveDashboardViewAsync(bool createNew, string name)
    {
        var active = ActiveDashboardView();

        DashboardViewDefinition view;
        if (createNew)
        {
            // Gets a fresh Id and is not the default, so the active view stays as it was.
            view = active with
            {
                Id = Guid.NewGuid(),
                Name = name,
                IsDefault = false
            };
        }
        else
        {
            // Keeps the active Id so the upsert replaces it; a blank name keeps the old name.
            view = active with
            {
                Name = string.IsNullOrWhiteSpace(name) ? active.Name : name.Trim()
            };
        }

        var captured = CaptureDashboardView(view);
        _dashboardCustomization = DashboardCustomizationManager.Upsert(_dashboardCustomization, captured, true);
        await PersistDashboardCustomizationAsync();
        // Passes the saved Id so the rebuilt list selects the saved view.
        RebuildDashboardViews(captured.Id);
    }
}
