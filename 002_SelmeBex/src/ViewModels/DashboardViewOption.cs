/*
 * Dashboard view choice whose label marks the default view with a Russian suffix.
 */
namespace SelmeBex.ViewModels;

public sealed record DashboardViewOption(Guid Id, string Name, bool IsDefault)
{
    public string DisplayName => IsDefault
        ? Name + " · по умолчанию"
        : Name;
}
