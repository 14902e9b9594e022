/*
 * Defines the size limits and input checks for update packages: relative-path validation, version
 * normalization, the rule for when an update is required, and a hash-format check. Each check
 * throws InvalidDataException on bad input, and ValidatePath returns the input unchanged when it
 * passes. A separate class embeds a PEM public key.
 */
using SelmeBex.Domain.Updates;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SelmeBex.Domain.Updates
{
    public static class UpdatePackagePolicy
    {
        public const string InventoryFile = "installation.manifest.json";
        public const string EntryPoint = "SytaBex.App.exe";
        public const string UpdaterFile = "SytaBex.Updater.exe";
        /// <summary>
        /// 768 MiB, i.e. 805,306,368 bytes; the installed limit below is 2 GiB.
        /// </summary>
        public const long MaxPackageSize = 768L * 1024L * 1024L;
        public const long MaxInstalledSize = 2048L * 1024L * 1024L;
        public const int MaxManifestSize = 4 * 1024 * 1024;

        public static string ValidatePath(string? value)
        {
            // Only forward-slash relative paths of at most 240 characters pass; "C:/x", "/x" and
            // "a\b" are all rejected.
            if (string.IsNullOrWhiteSpace(value) || value.Length > 240 ||
                value.Contains('\\') || value.Contains(':') || value.StartsWith('/') || value.Contains('\0'))
                throw new InvalidDataException("Недопустимый путь обновления.");
            foreach (var part in value.Split('/'))
            {
                // Empty segments catch doubled or trailing slashes, as in "a//b" and "a/".
                if (part is "" or "." or "..")
                    throw new InvalidDataException("Недопустимый путь обновления.");
                if (part.EndsWith('.') || part.EndsWith(' '))
                    throw new InvalidDataException("Недопустимый путь обновления.");
                // Rejects control characters, characters Windows forbids in names, and device
                // names with or without an extension, case-insensitively, such as "nul" or
                // "COM1.txt".
                if (part.Any(c => c < 32 || "<>\"|?*".Contains(c)) ||
                    Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|$)",
                        RegexOptions.IgnoreCase))
                    throw new InvalidDataException("Недопустимый путь обновления.");
            }
            return value;
        }

        public static Version ParseVersion(string? value)
        {
            if (!Version.TryParse(value, out var version) || version.Build < 0 || version.Major < 0)
                throw new InvalidDataException("Недопустимая версия обновления.");
            return new Version(version.Major, version.Minor, version.Build, Math.Max(0, version.Revision));
        }

        /// <summary>
        /// Current 1.4.0, release 2.0.0 not mandatory, minimum 1.5.0 gives true; a release that is
        /// not newer is never required, and a null current version throws.
        /// </summary>
        public static bool IsRequired(SignedRelease release, string? currentVersion)
            => ParseVersion(release.Version) > ParseVersion(currentVersion) &&
               (release.Mandatory || ParseVersion(currentVersion) < ParseVersion(release.MinSupportedVersion));

        public static void RequireHash(string? value)
        {
            // Requires exactly 64 hex digits (32 bytes); Uri.IsHexDigit accepts either letter
            // case.
            if (value is null || value.Length != 64 || !value.All(Uri.IsHexDigit))
                throw new InvalidDataException("Недопустимая контрольная сумма.");
        }
    }

    public static class UpdateTrustAnchor
    {
        public const string PublicKey = """
-----BEGIN PUBLIC KEY-----
MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAtaBLWv1WC4aO7FzVEZPv
wIE/CaO431LPcrAmlVun60sTrYDN+xhePnV9nzT6CAn21C++bVtb5haScITisj8N
ymtKVmEfyk5d6XoN6tqAgcAJHs/v2TgfSEIt7EEFKCzBDLwc4IKLsk604fBPuvKX
Dkc4PbKxM79eZWa8bEAgCa/e04PdHTl8gsIXAoGPBjYD/YI4Ox0O1bHqbz3SACJ7
VVQKUHvAXAzojMo7PzHLtXgMnzY5MuZ+l/3yqMNYCO+wPGdWVFbiuhJiFk4IfvNF
oBmb/ynP1XxEfJUVB/9A4FiLKNrqXLj+z/UoNHPi0uYtzaxL9v0kYz/vUVqGISug
AM6YRsJ0/xa/NgLyEX4YLLO9DeKm0y53nc96ozOkzcei97MkQ7yMFwpSvpOr3Q9M
S8jr4tb6lEs0n3W+LXyLpHv7mPIky9tvv/SbOtK//w4g7enCE33klfUEyUKSEdoI
BNVCoYCAcK94OCIwYS8LU7QrFXbPLTYOjjMPawQgv4aZAgMBAAE=
-----END PUBLIC KEY-----
""";
    }
}
