using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using SelmeBex.ViewModels.DataTable;
namespace SelmeBex.Controls.DataTable;

/// <summary>
/// Inline editor for a single column header. On load the title box takes focus with its text
/// selected; Enter or the Done button commits.
/// </summary>
public sealed partial class DataTableColumnEditControl : UserControl
{
    public DataTableColumnEditControl()
    {
        InitializeComponent();
        // Deferred to Loaded because the box cannot take focus before it is in the live tree.
        // Selecting all lets typing replace the current title.
        Loaded += (_, _) =>
        {
            TitleBox.Focus(FocusState.Programmatic);
            TitleBox.SelectAll();
        };
    }

    /// <summary>Fired when the trash affordance is pressed.</summary>
    public event EventHandler? RemoveRequested;

    /// <summary>Fired when the editor is dismissed (Enter or Done button).</summary>
    public event EventHandler? DoneRequested;

    private string _initialTitle = string.Empty;

    /// <summary>The current contents of the title box, whitespace-trimmed.</summary>
    public string Title => TitleBox.Text.Trim();

    /// <summary>True when a non-empty title differs from the one the editor opened with.</summary>
    public bool RenameRequested => Title.Length > 0 && !string.Equals(Title, _initialTitle.Trim(), StringComparison.Ordinal);

    /// <summary>Initializes the editor's display from a pure <see cref="DataTableColumnEditState"/>.</summary>
    public void Configure(DataTableColumnEditState state)
    {
        _initialTitle = state.Title;
        TitleBox.Text = state.Title;
        RemoveCaption.Text = state.RemoveCaption;
    }

    private void TitleBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Enter)
            return;

        // Marked handled so Enter does not route on to ancestors. Other keys return earlier and
        // pass through untouched.
        e.Handled = true;
        DoneRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Removal only raises the event; the subscriber decides what is removed.
    /// </summary>
    private void RemoveButton_Click(object sender, RoutedEventArgs e) => RemoveRequested?.Invoke(this, EventArgs.Empty);

    private void DoneButton_Click(object sender, RoutedEventArgs e) => DoneRequested?.Invoke(this, EventArgs.Empty);
}
