/*
 * Collects timestamped keystrokes and, on Enter, treats the trailing run of closely spaced keys as
 * a scanner burst. Any earlier text is kept as a prefix, and a scanned code repeated within a
 * short window is dropped. Only the last accepted code and its time survive Enter.
 */
namespace IxneMex.Application.Sales;

/// <summary>An Enter on the POS surface, classified.</summary>
/// <param name="FromScanner">The characters came in a burst, not typing.
/// </param>
public sealed record ScanInput(string Code, string Prefix, bool FromScanner);

public sealed class ScanBuffer
{
    private readonly List<(char C, long Ms)> _keys = [];
    private string? _lastCode;
    private long _lastCodeMs = long.MinValue;

    /// <summary>Largest gap between keys inside a scanner burst.</summary>
    public const int BurstGapMs = 45;
    /// <summary>A real scan is at least this long.</summary>
    public const int MinScanLength = 4;
    /// <summary>Re-presenting the same code inside this window is a
    /// repeated press, not a second sale.</summary>
    public const int DuplicateWindowMs = 250;

    public string Text => new([.. _keys.Select(k => k.C)]);
    public bool IsEmpty => _keys.Count == 0;

    public void Add(char c, long ms) => _keys.Add((c, ms));

    public void Backspace()
    {
        if (_keys.Count > 0)
            _keys.RemoveAt(_keys.Count - 1);
    }

    public void Clear() => _keys.Clear();

    /// <summary>Replaces the buffer.</summary>
    public void Set(string text, long ms)
    {
        _keys.Clear();
        foreach (var c in text)
            _keys.Add((c, ms - 1000)); // as-typed: never a scan
    }

    /// <summary>
    /// Closes the buffer into a classified input. The trailing burst
    /// is the scanned code; any earlier text stays as the product
    /// prefix. Returns null for an empty or duplicate code.
    /// </summary>
    public ScanInput? Enter(long ms)
    {
        if (_keys.Count == 0)
            return null;

        var i = _keys.Count - 1;
        // This walks back while neighbouring keys are at most 45 ms apart, leaving i on the
        // burst's first key. For example, keys at 0, 500, 520, 540 and 560 stop at i=1, giving a
        // four-key burst.
        while (i > 0 && _keys[i].Ms - _keys[i - 1].Ms <= BurstGapMs)
            i--;

        var tail = _keys.Count - i;
        // A scan needs at least four burst keys and an Enter within 135 ms of the last key.
        var fast = tail >= MinScanLength
            && ms - _keys[^1].Ms <= BurstGapMs * 3;

        string code, prefix;
        // When the input is slow, or the burst covers the whole buffer (i is 0), the entire text
        // becomes the code and the prefix is empty.
        if (fast && i > 0)
        {
            code = new string([.. _keys.Skip(i).Select(k => k.C)]);
            prefix = new string([.. _keys.Take(i).Select(k => k.C)]);
        }
        else
        {
            code = Text;
            prefix = "";
        }
        _keys.Clear();

        code = code.Trim();
        if (code.Length == 0)
            return null;
        // Only scanner input is checked for repeats: the same code again under 250 ms after the
        // last accepted one returns null.
        if (fast && code == _lastCode && ms - _lastCodeMs < DuplicateWindowMs)
            return null;

        // Every accepted code, typed or scanned, becomes the reference for the next repeat check.
        _lastCode = code;
        _lastCodeMs = ms;
        return new ScanInput(code, prefix.Trim(), fast);
    }
}
