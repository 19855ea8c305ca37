/*
 * What a licence says (LicenseData), what the software makes of it today (LicenseEvaluation), the
 * machine code a licence is bound to, and the reading of a signed licence key.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxneMex.Application.Licensing;

/// <summary>The contents of a licence key, as its issuer signed them.</summary>
public sealed record LicenseData(
    string Id, string Customer, string Company, string MachineCode,
    DateOnly StartsOn, DateOnly EndsOn, bool Lifetime);

public sealed record LicenseEvaluation(LicenseState State, int DaysLeft, LicenseData? License)
{
    /// <summary>Selling goes on in the trial, while the licence is valid or expiring, and in its grace days.</summary>
    public bool CanSell => State is LicenseState.Trial or LicenseState.Valid or LicenseState.Expiring or LicenseState.Grace;
}

public static class MachineCode
{
    /// <summary>A short code for this machine: the start of the SHA-256 of its identity, as XXXX-XXXX-XXXX-XXXX.</summary>
    public static string From(string basis)
    {
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(basis)))[..16];
        return string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
    }

    /// <summary>Upper case, letters and digits only, so one code written two ways compares equal.</summary>
    public static string Normalize(string? code)
        => new((code ?? "").Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
}

/// <summary>
/// A licence key is the licence as JSON and its ECDSA P-256 signature (SHA-256, IEEE P1363), each
/// in Base64, joined by a dot.
/// </summary>
public static class LicenseKey
{
    /// <summary>The licence a key carries, or null for anything that doesn't verify against the public key.</summary>
    public static LicenseData? Read(string? key, string publicKeyBase64)
    {
        var parts = new string((key ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).Split('.');
        if (parts.Length != 2 || publicKeyBase64.Length == 0) return null;
        try
        {
            var payload = Convert.FromBase64String(parts[0]);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            if (ecdsa.KeySize != 256 || !ecdsa.VerifyData(payload, Convert.FromBase64String(parts[1]), HashAlgorithmName.SHA256))
                return null;
            return JsonSerializer.Deserialize<LicenseData>(payload);
        }
        catch (Exception e) when (e is FormatException or CryptographicException or JsonException or NotSupportedException)
        {
            return null;
        }
    }
}
