/*
 * Signs and verifies three-part header.payload.signature documents with ES256 over P-256 keys.
 * Each key is identified by the lowercase hex SHA-256 of its SubjectPublicKeyInfo. Sign builds the
 * header from the key, while Verify checks the size, character set and header first. It then finds
 * exactly one pinned key by that identifier and checks the signature. Only after all of that does
 * it parse the payload with StrictRead, which refuses duplicate or unknown JSON members. Encode
 * and Decode form a base64url pair without padding, and Decode accepts only input that Encode
 * would produce.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalvinia.Licensing;

public static class ProductIdentity
{
    public const string Name = "Zalvinia";

    public static bool IsCompatibleProduct(string product) => product == Name;
}

public static class LicenseTokens
{
    /// <summary>
    /// The maximum token size is 256 KiB, counted in characters.
    /// </summary>
    public const int MaximumTokenLength = 256 * 1024;
    public static readonly JsonSerializerOptions Json = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 12
    };

    /// <summary>
    /// Matches exactly the form that Hash produces: 32 bytes as 64 lowercase hex digits.
    /// </summary>
    public static bool IsHash(string value) => value is { Length: 64 } && value.All(c => char.IsAsciiHexDigitLower(c));
    public static string Hash(ReadOnlySpan<byte> data) => Convert.ToHexStringLower(SHA256.HashData(data));

    public static LicensePublicKey PublicKey(ECDsa key)
    {
        // Only 256-bit keys on the named P-256 curve identifier are accepted, as the message
        // states.
        if (key.KeySize != 256 || key.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7")
            throw new CryptographicException("Licenses require a P-256 key.");
        var spki = key.ExportSubjectPublicKeyInfo();
        // The key identifier is the hash of the exported SPKI bytes, so Verify can recompute it
        // from the stored Base64 and compare.
        return new(Hash(spki), Convert.ToBase64String(spki));
    }

    public static string Sign<T>(T claims, ECDsa key, string type)
    {
        // Only the four listed document types may be signed. Verify also requires the header type
        // to equal the expected one, so a document signed for one purpose is rejected for another.
        if (type is not ("ZALVINIA-LICENSE" or "ZALVINIA-REVOCATIONS" or "ZALVINIA-LEDGER" or "ZALVINIA-LICENSE-ACCOUNT"))
            throw new ArgumentException("Unknown signed document type.");
        var publicKey = PublicKey(key);
        var header = Encode(JsonSerializer.SerializeToUtf8Bytes(new Header("ES256", type, publicKey.Id), Json));
        var payload = Encode(JsonSerializer.SerializeToUtf8Bytes(claims, Json));
        var signingInput = header + "." + payload;
        // The signature covers the ASCII bytes of the encoded header and payload joined by a dot.
        // It uses the fixed 64-byte r-then-s format rather than DER.
        return signingInput + "." + Encode(key.SignData(Encoding.ASCII.GetBytes(signingInput),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    public static T Verify<T>(string token, IReadOnlyList<LicensePublicKey> trust, string type)
    {
        // Cheap rejections come before any decoding or cryptography. Any whitespace anywhere
        // fails, as does a null token.
        if (token is null || token.Length > MaximumTokenLength || token.Any(char.IsWhiteSpace))
            throw new InvalidDataException("Invalid or oversized signed document.");
        var parts = token.Split('.');
        if (parts.Length != 3)
            throw new InvalidDataException("Expected a compact signed license document.");

        var headerBytes = Decode(parts[0]);
        var header = StrictRead<Header>(headerBytes);
        if (header.alg != "ES256" || header.typ != type || !IsHash(header.kid))
            throw new InvalidDataException("Unsupported signature algorithm or document type.");

        // SingleOrDefault also throws if two trusted entries share the same identifier.
        var trusted = trust.SingleOrDefault(k => k.Id == header.kid)
            ?? throw new CryptographicException("The license issuer is not trusted by this application build.");
        var spki = Convert.FromBase64String(trusted.SubjectPublicKeyInfo);
        // The pinned entry must be self-consistent: its Id must equal the hash of its own key
        // bytes.
        if (Hash(spki) != trusted.Id) throw new CryptographicException("The pinned issuer key is invalid.");

        using var verifier = ECDsa.Create();
        verifier.ImportSubjectPublicKeyInfo(spki, out var consumed);
        // Trailing bytes after the SPKI structure or a key that is not P-256 are refused.
        if (consumed != spki.Length || verifier.KeySize != 256 || verifier.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7")
            throw new CryptographicException("Invalid issuer public key.");
        var signature = Decode(parts[2]);
        // A P-256 signature in IEEE P1363 form is exactly 32 bytes of r plus 32 of s, so any other
        // length fails. The signature is checked over the parts exactly as received, not
        // re-encoded.
        if (signature.Length != 64 || !verifier.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]),
                signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            throw new CryptographicException("The document signature is invalid.");
        // The payload is parsed only after the signature has been verified.
        return StrictRead<T>(Decode(parts[1]));
    }

    /// <summary>
    /// System.Text.Json alone would let a later duplicate member overwrite an earlier one. A first
    /// pass with the reader therefore tracks property names per object on a stack and throws on any
    /// repeat within the same object.
    /// </summary>
    public static T StrictRead<T>(ReadOnlySpan<byte> bytes)
    {
        var reader = new Utf8JsonReader(bytes, new JsonReaderOptions { MaxDepth = 12 });
        Stack<HashSet<string>> names = [];
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.StartObject)
                names.Push(new HashSet<string>(StringComparer.Ordinal));
            else if (reader.TokenType == JsonTokenType.EndObject)
                names.Pop();
            else if (reader.TokenType == JsonTokenType.PropertyName && !names.Peek().Add(reader.GetString()!))
                throw new InvalidDataException("Duplicate JSON members are not allowed.");
        }
        // The JSON literal null deserializes to null and is reported as an empty document. Unknown
        // members fail through the Disallow option.
        return JsonSerializer.Deserialize<T>(bytes, Json) ?? throw new InvalidDataException("Empty signed document.");
    }

    /// <summary>
    /// Base64url without padding: '+' becomes '-', '/' becomes '_', and trailing '=' are removed.
    /// </summary>
    private static string Encode(byte[] value) =>
        Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Decode(string value)
    {
        if (value.Length == 0 || value.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_'))
            throw new InvalidDataException("Invalid base64url data.");
        // Padding is restored to a multiple of four. A 6-character value gets (4 - 2) % 4 = 2 '='
        // signs, and an 8-character value gets 0.
        var bytes = Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + new string('=', (4 - value.Length % 4) % 4));
        // Re-encoding must give back the same text. This rejects alternative spellings of the same
        // bytes, such as nonzero unused trailing bits.
        if (Encode(bytes) != value) throw new InvalidDataException("Noncanonical base64url data.");
        return bytes;
    }

    private sealed record Header(string alg, string typ, string kid);
}
