/*
 * Stores and reads the app theme preference through the durable store, passing the local-settings
 * value as the default. It falls back to Dark when the text isn't a preference name, ignoring
 * case, and raises ThemeChanged after each Set.
 */
using SelmeBex.Services.Persistence;
using System;
using Windows.Storage;
namespace SelmeBex.Services;public static class AppThemeService{private const string StorageKey="app-theme";public static event Action<AppThemePreference>? ThemeChanged;public static AppThemePreference Current{get{var value=DurableAppDataStore.CreateDefault().GetSetting(StorageKey,LegacyValue());return Enum.TryParse(value,true,out AppThemePreference theme)?theme:AppThemePreference.Dark;}}
/// <summary>
/// LegacyValue returns null instead of throwing when local settings can't be read.
/// </summary>
public static void Set(AppThemePreference theme){DurableAppDataStore.CreateDefault().SetSetting(StorageKey,theme.ToString());ThemeChanged?.Invoke(theme);}private static string? LegacyValue(){try{return ApplicationData.Current.LocalSettings.Values[StorageKey]?.ToString();}catch{return null;}}}
