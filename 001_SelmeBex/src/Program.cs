/*
 * Runs as a separate update helper. It checks its run directory, reads the install request and the
 * signed release manifest from there, and waits for the previous app process to exit. It then
 * passes the release to UpdateInstaller together with a health check that starts the new build and
 * waits for it to write ready.json. On success it clears the pending update and rewrites a
 * Start-menu shortcut. On any exception it logs the error into the run directory and tries to
 * relaunch the verified current install. Exit codes are 2 for bad arguments, 3 for wrong location,
 * 0 for installed and 1 for failed.
 */
using System.Diagnostics;
using System.Text.Json;
using SelmeBex.Domain.Updates;
using SelmeBex.Services.Updates;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        const string releaseSigningPublicKey = "-----BEGIN PUBLIC KEY-----\nMIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAtaBLWv1WC4aO7FzVEZPv\nwIE/CaO431LPcrAmlVun60sTrYDN+xhePnV9nzT6CAn21C++bVtb5haScITisj8N\nymtKVmEfyk5d6XoN6tqAgcAJHs/v2TgfSEIt7EEFKCzBDLwc4IKLsk604fBPuvKX\nDkc4PbKxM79eZWa8bEAgCa/e04PdHTl8gsIXAoGPBjYD/YI4Ox0O1bHqbz3SACJ7\nVVQKUHvAXAzojMo7PzHLtXgMnzY5MuZ+l/3yqMNYCO+wPGdWVFbiuhJiFk4IfvNF\noBmb/ynP1XxEfJUVB/9A4FiLKNrqXLj+z/UoNHPi0uYtzaxL9v0kYz/vUVqGISug\nAM6YRsJ0/xa/NgLyEX4YLLO9DeKm0y53nc96ozOkzcei97MkQ7yMFwpSvpOr3Q9M\nS8jr4tb6lEs0n3W+LXyLpHv7mPIky9tvv/SbOtK//w4g7enCE33klfUEyUKSEdoI\nBNVCoYCAcK94OCIwYS8LU7QrFXbPLTYOjjMPawQgv4aZAgMBAAE=\n-----END PUBLIC KEY-----";

        // The only argument must be a GUID in format "N", meaning 32 hex digits with no dashes,
        // such as 0f8fad5bd9cb469fa165708677289b9a. Anything else returns 2 before any file is
        // touched.
        if (args.Length != 1 || !Guid.TryParseExact(args[0], "N", out var runId))
        {
            return 2;
        }

        var paths = UpdatePaths.ForCurrentUser();
        var run = paths.Run(runId);
        var verifier = new InstallationVerifier(new SignedUpdateVerifier(releaseSigningPublicKey), "stable", "x64");
        UpdateInstallRequest? request = null;
        try
        {
            UpdatePaths.RejectLinks(run);
            // The helper must run from inside its own run directory, and a copy started elsewhere
            // returns 3. Trailing separators are trimmed because BaseDirectory normally ends with
            // one.
            if (!Path.GetFullPath(AppContext.BaseDirectory).TrimEnd('\\', '/').Equals(run, StringComparison.OrdinalIgnoreCase)) return 3;
            var installRequest = JsonSerializer.Deserialize<UpdateInstallRequest>(await File.ReadAllTextAsync(UpdatePaths.FileIn(run, "request.json")))
                                 ?? throw new InvalidDataException("Нет запроса установки.");
            request = installRequest;
            var signed = new SignedUpdateVerifier(releaseSigningPublicKey);
            var releasePath = UpdatePaths.FileIn(run, "release.manifest.json");
            // The size is checked before reading, so an oversized manifest is never loaded into
            // memory.
            if (new FileInfo(releasePath).Length > UpdatePackagePolicy.MaxManifestSize) throw new InvalidDataException("Манифест слишком большой.");
            var release = signed.ReadRelease(await File.ReadAllBytesAsync(releasePath), "stable", "x64",
                installRequest.CurrentVersion);
            // One three-minute token covers both waiting for the old process and the install. If
            // it expires, the cancellation lands in the outer catch and the run fails.
            using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            try
            {
                // The wait happens only when the PID still has the recorded start time, so a
                // reused PID is not waited on. GetProcessById throws ArgumentException when the
                // process is already gone, and that counts as exited.
                using var previous = Process.GetProcessById(installRequest.ProcessId);
                if (previous.StartTime.ToUniversalTime().Ticks == installRequest.ProcessStartTicks)
                    await previous.WaitForExitAsync(deadline.Token);
            }
            catch (ArgumentException)
            {
            }

            await new UpdateInstaller(paths, verifier).InstallAsync(runId, release, async directory =>
            {
                var readyPath = UpdatePaths.FileIn(run, "ready.json");
                // A stale ready file from an earlier attempt is removed, so only the newly started
                // process can pass the check.
                File.Delete(readyPath);
                var startInfo = new ProcessStartInfo(Path.Combine(directory, UpdatePackagePolicy.EntryPoint))
                {
                    UseShellExecute = false,
                    WorkingDirectory = directory
                };
                startInfo.ArgumentList.Add("--update-health=" + runId.ToString("N"));
                if (installRequest.StartInTray) startInfo.ArgumentList.Add("--start-in-tray");
                Process process = Process.Start(startInfo) ?? throw new IOException("Не удалось запустить приложение.");
                using var _ = process;
                var readyDeadline = DateTime.UtcNow.AddSeconds(90);
                // Polls every 500 ms for up to 90 seconds. The file counts only if the run id,
                // process id and parsed version all match. IO and JSON errors are swallowed
                // because the app may still be writing the file.
                while (DateTime.UtcNow < readyDeadline && !process.HasExited)
                {
                    try
                    {
                        if (File.Exists(readyPath))
                        {
                            var ready = JsonSerializer.Deserialize<UpdateReady>(await File.ReadAllTextAsync(readyPath));
                            if (ready is not null && ready.RunId == runId && ready.ProcessId == process.Id &&
                                UpdatePackagePolicy.ParseVersion(ready.Version) == UpdatePackagePolicy.ParseVersion(release.Version))
                                return true;
                        }
                    }
                    catch (IOException) { } catch (JsonException) { }
                    await Task.Delay(500);
                }

                // A build that never reported ready is killed and awaited before the callback
                // returns false.
                if (!process.HasExited)
                {
                    process.Kill();
                    await process.WaitForExitAsync();
                }

                return false;
            }, deadline.Token);
            // Cleanup failures of these kinds are ignored, so a completed install still returns 0.
            try { new PendingUpdateStore(paths, signed).Clear(runId); } catch (Exception cleanupEx) when (cleanupEx is IOException or InvalidDataException or UnauthorizedAccessException or JsonException) { }
            CreateShortcuts(paths.Current);
            return 0;
        }
        catch (Exception ex)
        {
            // Error logging is best-effort, so a failed write cannot block the fallback restart.
            try { await File.WriteAllTextAsync(Path.Combine(run, "install-error.txt"), ex.ToString()); } catch { }
            try
            {
                // The current install is relaunched only if it verifies. request is null when the
                // failure came before it was read, and then tray mode stays off.
                await verifier.VerifyAsync(paths.Current);
                var startInfo = new ProcessStartInfo(Path.Combine(paths.Current, UpdatePackagePolicy.EntryPoint))
                {
                    UseShellExecute = false,
                    WorkingDirectory = paths.Current
                };
                if (request?.StartInTray == true) startInfo.ArgumentList.Add("--start-in-tray");
                Process.Start(startInfo);
            }
            catch { }
            return 1;
        }
    }

    /// <summary>
    /// Writes a shortcut in the user's Programs folder to the entry point in directory, using the
    /// WScript.Shell COM object through dynamic late binding. It returns silently if the ProgID is
    /// not registered and ignores every error.
    /// </summary>
    internal static void CreateShortcuts(string directory)
    {
        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null) return;
            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic link = shell.CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "SytaBex.lnk"));
            link.TargetPath = Path.Combine(directory, UpdatePackagePolicy.EntryPoint);
            link.WorkingDirectory = directory;
            link.Save();
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
        }
        catch
        {
        }
    }
}
