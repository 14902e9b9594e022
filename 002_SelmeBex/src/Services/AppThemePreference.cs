namespace SelmeBex.Services;

/// <summary>
/// The theme the user prefers; Dark is the zero default.
/// </summary>
public enum AppThemePreference
{
    Dark,
    Light
}
