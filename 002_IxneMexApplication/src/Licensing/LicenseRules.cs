/*
 * Decides how a till reads its licence from today's date, its machine code, the trial start and
 * the last date seen, with checks in a fixed order: a set-back clock outranks everything, and a
 * missing licence falls back to the trial. Seal and Open turn a date into day-number text with an
 * HMAC and back again, and Open returns null for anything that does not verify. Evaluate reads no
 * storage, so callers must pass dates they have already opened.
 */
using System.Security.Cryptography;
using System.Text;

namespace IxneMex.Application.Licensing;

/// <summary>
/// How many days a till may start without any licence, when an ending licence
/// starts to warn, how long a licence may be overdue before the till refuses to
/// start, and the sealed dates the till stores about itself.
/// </summary>
public static class LicenseRules
{
    public const int TrialDays = 14;

    /// <summary>Warn from this many days before the end.</summary>
    public const int WarnDays = 30;

    /// <summary>Days the till keeps running past the end.</summary>
    public const int GraceDays = 7;

    /// <summary>
    /// The HMAC key is the SHA-256 hash of fixed text, computed once. Seal and Open must share it,
    /// or no stored date will ever open.
    /// </summary>
    private static readonly byte[] SealKey = SHA256.HashData(
        Encoding.UTF8.GetBytes("LICENSE_SEAL_SECRET_PLACEHOLDER"));

    /// <summary>
    /// Reads the licence as the software decides it. The licence arrives here
    /// already verified against the public key. A clock set back more than a
    /// day behind the last date seen is read as tampering before anything else.
    /// </summary>
    public static LicenseEvaluation Evaluate(
        LicenseData? license, string machineCode,
        DateOnly today, DateOnly trialStart, DateOnly? lastSeen)
    {
        // One day of slack: if lastSeen is 10 May, today 9 May passes and 8 May returns ClockBack.
        if (lastSeen is { } seen && today < seen.AddDays(-1))
            return new LicenseEvaluation(LicenseState.ClockBack, 0, license);

        if (license is null)
        {
            // Trial start 1 March gives end 15 March. On 14 March trialLeft is 1 and the state is
            // Trial. On 15 March it is 0 and the state is TrialEnded.
            var end = trialStart.AddDays(TrialDays);
            var trialLeft = end.DayNumber - today.DayNumber;
            return trialLeft > 0
                ? new LicenseEvaluation(LicenseState.Trial, trialLeft, null)
                : new LicenseEvaluation(LicenseState.TrialEnded, 0, null);
        }

        // Both codes are normalised before comparing, so the same machine written two ways still
        // matches.
        if (MachineCode.Normalize(license.MachineCode) != MachineCode.Normalize(machineCode))
            return new LicenseEvaluation(LicenseState.WrongMachine, 0, license);

        if (today < license.StartsOn)
            return new LicenseEvaluation(LicenseState.NotStarted, 0, license);

        // A lifetime licence returns here before any subtraction, reporting int.MaxValue days
        // left.
        if (license.Lifetime || license.EndsOn == DateOnly.MaxValue)
            return new LicenseEvaluation(LicenseState.Valid, int.MaxValue, license);

        // The end day itself counts, with left 0. At left 30 the state is Expiring; at 31 it is
        // Valid.
        var left = license.EndsOn.DayNumber - today.DayNumber;
        if (left >= 0)
            return new LicenseEvaluation(left <= WarnDays ? LicenseState.Expiring : LicenseState.Valid, left, license);

        // With EndsOn 1 June: on 3 June overdue is 6 (Grace), on 8 June it is 0 (still Grace), and
        // on 9 June it is -1 (Expired).
        var overdue = license.EndsOn.AddDays(GraceDays).DayNumber - today.DayNumber;
        return overdue < 0
            ? new LicenseEvaluation(LicenseState.Expired, 0, license)
            : new LicenseEvaluation(LicenseState.Grace, overdue, license);
    }

    /// <summary>
    /// Sealed so a number typed into the database will not pass.
    /// </summary>
    public static string Seal(DateOnly date)
    {
        // Invariant culture keeps this text the same on every locale, because the MAC is computed
        // over exactly this text.
        var day = date.DayNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var mac = HMACSHA256.HashData(SealKey, Encoding.UTF8.GetBytes(day));
        return $"{day}|{Convert.ToBase64String(mac)}";
    }

    public static DateOnly? Open(string? value)
    {
        // Null becomes empty text, which fails the two-part check below.
        var parts = (value ?? "").Trim().Split('|');
        if (parts.Length != 2
            || !int.TryParse(parts[0], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var day))
            return null;

        // Malformed Base64 or an out-of-range day number throws; the catch turns either into null.
        try
        {
            var mac = HMACSHA256.HashData(SealKey, Encoding.UTF8.GetBytes(parts[0]));
            // FixedTimeEquals returns false when the lengths differ.
            return CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(parts[1]), mac)
                ? DateOnly.FromDayNumber(day)
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
