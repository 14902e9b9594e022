/*
 * Fetches an update manifest from a fixed origin and downloads the package it names. CheckAsync
 * reads the manifest under a size cap, takes the signed_manifest object and passes its raw JSON
 * bytes to ReadRelease with the expected channel, architecture and current version. DownloadAsync
 * uses that release's file name, size and SHA-256 to fetch and check the package.
 */
using SelmeBex.Domain.Updates;

namespace SelmeBex.Services.Updates;

public sealed record AvailableUpdate(SignedRelease Release, byte[] Envelope);
public sealed class UpdateFeedClient(HttpClient http, SignedUpdateVerifier signatures)
{
    private const string Origin = "https://app.vendor.example";
    public async Task<AvailableUpdate?> CheckAsync(string version, bool repair, CancellationToken cancellationToken)
    {
        var uri = new Uri($"{Origin}/api/v1/updates/manifest?channel=stable&arch=x64&version={Uri.EscapeDataString(version)}&repair={repair.ToString().ToLowerInvariant()}");
        using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var buffer = new MemoryStream();
        var bytes = new byte[8192]; int count;
        while ((count = await input.ReadAsync(bytes, cancellationToken)) > 0)
        {
            // The check runs before each write, so the buffer never grows past MaxManifestSize; a
            // body over the cap throws rather than being truncated.
            if (buffer.Length + count > UpdatePackagePolicy.MaxManifestSize) throw new InvalidDataException("Ответ обновлений слишком большой.");
            buffer.Write(bytes,0,count);
        }
        using var document = System.Text.Json.JsonDocument.Parse(buffer.ToArray());
        if (!document.RootElement.TryGetProperty("signed_manifest", out var release) || release.ValueKind == System.Text.Json.JsonValueKind.Null) return null;
        // The property's raw text is re-encoded and kept as Envelope, so the exact bytes handed to
        // the verifier travel with the parsed release.
        var releaseBytes = System.Text.Encoding.UTF8.GetBytes(release.GetRawText());
        var parsed = signatures.ReadRelease(releaseBytes, "stable", "x64", version);
        // Outside repair mode a release whose version equals the installed one yields null; repair
        // mode returns it anyway.
        if (!repair && UpdatePackagePolicy.ParseVersion(parsed.Version) == UpdatePackagePolicy.ParseVersion(version)) return null;
        return new(parsed, releaseBytes);
    }
    public async Task DownloadAsync(AvailableUpdate update, string destination, Action<double> progress, CancellationToken cancellationToken)
    {
        var uri = new Uri("https://app.vendor.example/downloads/" + Uri.EscapeDataString(update.Release.PackageFile));
        using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // The length is compared only when the server sends Content-Length; without it this check
        // is skipped.
        if (response.Content.Headers.ContentLength is { } length && length != update.Release.PackageSize) throw new InvalidDataException("Неверный размер обновления.");
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        // CreateNew throws if destination already exists, so no existing file is overwritten.
        // Progress is a percentage: 50 of 200 bytes reports 25.0.
        await using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
            await UpdatePackageStager.CopyBoundedAsync(input, output, update.Release.PackageSize, cancellationToken, bytes => progress(100.0 * bytes / update.Release.PackageSize));
        // Hashing runs after the output stream's using block has closed the file.
        if (!await InstallationVerifier.FileHashEqualsAsync(destination, update.Release.PackageSHA256, cancellationToken)) throw new InvalidDataException("Загруженный пакет повреждён.");
    }
}
