namespace SelmeBex.ViewModels;

/// <summary>
/// A message the supply product data page shows in a dialog.
/// </summary>
public sealed record SupplyTemplateNotice(bool IsWarning, string Title, string Message);
