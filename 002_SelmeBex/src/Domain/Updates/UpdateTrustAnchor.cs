/*
 * Holds a fixed PEM public key as a compile-time constant in the updates namespace, for code that
 * verifies update material.
 */
namespace SelmeBex.Domain.Updates;

public static class UpdateTrustAnchor
{
    /// <summary>
    /// This is a raw string literal: the indentation in front of the closing quotes is stripped
    /// from every line, so the value begins at the BEGIN line and keeps the PEM line breaks.
    /// </summary>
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
