/*
 * Manages a per-user Windows autostart entry under a registry Run key. It can check whether the
 * entry is present, write or delete it, and replace a stored command that no longer matches.
 * CreateDefault builds the command from the running executable's path plus a tray flag.
 * IsTrayLaunch checks the received arguments for that flag, so a launch from autostart can be
 * recognised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace SelmeBex.Services;

public sealed class WindowsStartupService
{
    public const string DefaultRegistryKeyPath =
        @"Software\Microsoft\Windows\CurrentVersion\Run";

    public const string DefaultValueName = "SytaBex";
    public const string TrayLaunchArgument = "--start-in-tray";

    private readonly string _registryKeyPath;
    private readonly string _valueName;
    private readonly string _command;

    public WindowsStartupService(
        string registryKeyPath,
        string valueName,
        string command)
    {
        if (string.IsNullOrWhiteSpace(registryKeyPath))
            throw new ArgumentException(
                "Не указан раздел реестра с автозапуском Windows.",
                nameof(registryKeyPath));
        if (string.IsNullOrWhiteSpace(valueName))
            throw new ArgumentException(
                "Не указано имя записи автозапуска Windows.",
                nameof(valueName));
        if (string.IsNullOrWhiteSpace(command))
            throw new ArgumentException(
                "Не указана команда запуска приложения.",
                nameof(command));

        _registryKeyPath = registryKeyPath;
        _valueName = valueName;
        _command = command;
    }

    public static WindowsStartupService CreateDefault()
    {
        // ProcessPath may be null when the runtime cannot determine it, so that case is turned
        // into a clear error.
        var executablePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executablePath))
            throw new InvalidOperationException(
                "Windows не вернула путь к исполняемому файлу SytaBex.");

        return new WindowsStartupService(
            DefaultRegistryKeyPath,
            DefaultValueName,
            FormatCommand(executablePath));
    }

    /// <summary>
    /// Surrounding whitespace is trimmed, then quote characters are stripped before the path is
    /// re-quoted, so an already quoted path is not quoted twice. For example, ` "C:\Apps\app.exe" `
    /// becomes "C:\Apps\app.exe" --start-in-tray.
    /// </summary>
    public static string FormatCommand(string executablePath) =>
        $"\"{executablePath.Trim().Trim('"')}\" {TrayLaunchArgument}";

    /// <summary>
    /// The first element is skipped, treating it as the program itself. The flag matches regardless
    /// of letter case.
    /// </summary>
    public static bool IsTrayLaunch(
        IReadOnlyList<string> commandLineArgs) =>
        commandLineArgs.Skip(1).Any(argument =>
            string.Equals(argument, TrayLaunchArgument, StringComparison.OrdinalIgnoreCase));

    public bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(_registryKeyPath);
        // A missing key, a missing value, a non-string value or a blank string all count as
        // disabled.
        return key?.GetValue(_valueName) is string value &&
               !string.IsNullOrWhiteSpace(value);
    }

    public void SetEnabled(bool enabled)
    {
        // CreateSubKey opens the key for writing and creates it if it is absent.
        using var key = Registry.CurrentUser.CreateSubKey(_registryKeyPath)
            ?? throw new InvalidOperationException(
                "Windows не открыла раздел реестра с автозапуском.");
        if (enabled)
        {
            key.SetValue(_valueName, _command, RegistryValueKind.String);
            return;
        }

        // Disabling when no entry exists is not an error, so repeated calls do not fail.
        key.DeleteValue(_valueName, throwOnMissingValue: false);
    }

    public void EnsureCommandUpToDate()
    {
        // The key is opened writable because the SetValue call below needs it.
        using var key = Registry.CurrentUser.OpenSubKey(
            _registryKeyPath,
            writable: true);
        // Only an existing, non-blank entry with a different command is rewritten. This method
        // never turns startup on, so an entry the user removed stays removed.
        if (key?.GetValue(_valueName) is not string currentValue ||
            string.IsNullOrWhiteSpace(currentValue) ||
            string.Equals(currentValue, _command, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        key.SetValue(_valueName, _command, RegistryValueKind.String);
    }
}
