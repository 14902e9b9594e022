using System.Collections.ObjectModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelmeBex.Domain.Promotion;
using SelmeBex.ViewModels;

namespace SelmeBex.Pages;

/// <summary>
/// The search keywords of the campaign whose settings editor is the DataContext, filtered by a
/// search box; choosing one loads its daily statistics from the advertising view model.
/// </summary>
public sealed class WbCampaignKeywordsControl : UserControl
{
    private readonly TextBox _search = new() { PlaceholderText = "Поиск запроса" };
    private readonly ListView _keywords = new() { DisplayMemberPath = nameof(PromotionKeywordStatistic.Query), MaxHeight = 320 };
    /// <summary>
    /// XamlReader.Load needs the default XAML namespace declared on the root. The bindings resolve
    /// against each daily item.
    /// </summary>
    private const string DayTemplate =
        "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"><StackPanel Orientation=\"Horizontal\" Spacing=\"12\">" +
        "<TextBlock Text=\"{Binding DateText}\"/><TextBlock Text=\"{Binding ViewsText}\"/><TextBlock Text=\"{Binding ClicksText}\"/>" +
        "<TextBlock Text=\"{Binding BasketsText}\"/><TextBlock Text=\"{Binding OrdersText}\"/><TextBlock Text=\"{Binding SpendText}\"/></StackPanel></DataTemplate>";

    private readonly ListView _days = new() { MaxHeight = 240, SelectionMode = ListViewSelectionMode.None };
    private readonly TextBlock _dailyTitle = new() { FontWeight = Microsoft.UI.Text.FontWeights.SemiBold };
    private AutoAdsViewModel? _viewModel;

    public WbCampaignKeywordsControl()
    {
        // Assigned once: Refilter clears and refills this same collection in place, so the list
        // sees every change.
        _keywords.ItemsSource = VisibleKeywordStatistics;
        _days.ItemTemplate = (DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(DayTemplate);
        _search.TextChanged += (_, _) => Refilter();
        // A new settings editor re-runs the filter with whatever search text is already typed.
        DataContextChanged += (_, _) => Refilter();
        _keywords.SelectionChanged += async (_, _) =>
        {
            // Also fires with no item when Refilter clears the list. The guard skips that case and
            // any selection before SetViewModel.
            if (_viewModel is null || _keywords.SelectedItem is not PromotionKeywordStatistic keyword) return;
            await _viewModel.LoadKeywordDailyAsync(keyword);
            _dailyTitle.Text = _viewModel.SelectedKeywordDailyTitle;
        };
        Content = new StackPanel { Spacing = 8, Children = { _search, _keywords, _dailyTitle, _days } };
    }

    public ObservableCollection<PromotionKeywordStatistic> VisibleKeywordStatistics { get; } = [];

    public void SetViewModel(AutoAdsViewModel viewModel)
    {
        _viewModel = viewModel;
        _days.ItemsSource = viewModel.SelectedKeywordDays;
    }

    private void Refilter()
    {
        // Trimmed, so empty or whitespace-only text matches every keyword. Otherwise it is a
        // case-insensitive substring match under the current culture.
        var needle = _search.Text.Trim();
        VisibleKeywordStatistics.Clear();
        // Any other DataContext leaves the list empty.
        if (DataContext is not WbCampaignSettingsEditor editor) return;
        foreach (var keyword in editor.Metrics.KeywordStatistics)
            if (needle.Length == 0 || keyword.Query.Contains(needle, StringComparison.CurrentCultureIgnoreCase))
                VisibleKeywordStatistics.Add(keyword);
    }
}
