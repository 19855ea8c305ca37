/*
 * Reads the UID of a contactless card through the Windows smart-card API (PC/SC, winscard.dll).
 * WaitForUidAsync waits on every attached reader for a card, connects to it and sends the
 * standard "get data" command (FF CA 00 00 00), whose answer is the UID followed by 90 00.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace IxneMex.Hardware;

[SupportedOSPlatform("windows")]
public static class PcscCardReader
{
    /// <summary>
    /// Values passed into the winscard calls: a user-scope context, shared access so other programs
    /// can still use the card, either the T=0 or the T=1 protocol, and leaving the card as it is on
    /// disconnect.
    /// </summary>
    private const uint ScopeUser = 0, ShareShared = 2, ProtocolAny = 3, LeaveCard = 0;
    /// <summary>
    /// Unaware makes the first status call report each reader's present state. Changed marks a
    /// reader whose state differs from CurrentState. Present means a card is in the field.
    /// </summary>
    private const uint StateUnaware = 0, StateChanged = 0x2, StatePresent = 0x20;
    /// <summary>
    /// These are the two PC/SC result codes the wait loop handles itself: the wait ran out, or
    /// SCardCancel stopped it.
    /// </summary>
    private const int Timeout = unchecked((int)0x8010000A), Cancelled = unchecked((int)0x80100002);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ReaderState
    {
        public string Reader;
        public IntPtr UserData;
        public uint CurrentState, EventState, AtrLength;
        /// <summary>
        /// The array has a fixed size of 36 bytes, so each state in WaitForUidAsync is built with
        /// its own 36-byte buffer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)] public byte[] Atr;
    }

    /// <summary>
    /// This header goes before the command. Length is the header's own size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct IoRequest { public uint Protocol, Length; }

    [DllImport("winscard.dll")] private static extern int SCardEstablishContext(uint scope, IntPtr r1, IntPtr r2, out IntPtr ctx);
    [DllImport("winscard.dll")] private static extern int SCardReleaseContext(IntPtr ctx);
    [DllImport("winscard.dll")] private static extern int SCardCancel(IntPtr ctx);
    /// <summary>
    /// List calls this twice: first with a null buffer to learn the length in characters, then to
    /// fill a buffer of that length.
    /// </summary>
    [DllImport("winscard.dll", CharSet = CharSet.Unicode)] private static extern int SCardListReadersW(IntPtr ctx, string? groups, char[]? readers, ref int length);
    /// <summary>
    /// [In, Out] lets the call write EventState back into each array element, which the wait loop
    /// then reads.
    /// </summary>
    [DllImport("winscard.dll", CharSet = CharSet.Unicode)] private static extern int SCardGetStatusChangeW(IntPtr ctx, int timeoutMs, [In, Out] ReaderState[] states, int count);
    [DllImport("winscard.dll", CharSet = CharSet.Unicode)] private static extern int SCardConnectW(IntPtr ctx, string reader, uint share, uint protocols, out IntPtr card, out uint protocol);
    [DllImport("winscard.dll")] private static extern int SCardDisconnect(IntPtr card, uint disposition);
    [DllImport("winscard.dll")] private static extern int SCardTransmit(IntPtr card, ref IoRequest send, byte[] sendBuffer, int sendLength, IntPtr recvPci, byte[] recvBuffer, ref int recvLength);

    /// <summary>The names of the attached readers; empty when there is none or the service is not running.</summary>
    public static IReadOnlyList<string> Readers()
    {
        // If no context can be opened, the result is an empty list rather than an exception.
        if (SCardEstablishContext(ScopeUser, IntPtr.Zero, IntPtr.Zero, out var ctx) != 0) return [];
        try { return List(ctx); }
        finally { SCardReleaseContext(ctx); }
    }

    private static List<string> List(IntPtr ctx)
    {
        var length = 0;
        // The length counts the null separators and the final double null.
        if (SCardListReadersW(ctx, null, null, ref length) != 0) return [];
        var buffer = new char[length];
        if (SCardListReadersW(ctx, null, buffer, ref length) != 0) return [];
        // A multi-string such as "A\0B\0\0" splits into "A" and "B"; RemoveEmptyEntries drops the
        // empty pieces left by the terminators.
        return new string(buffer, 0, length).Split('\0', StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    /// <summary>The UID (hex) of the next card presented to any reader; null when none came within the timeout.</summary>
    public static Task<string?> WaitForUidAsync(TimeSpan timeout, CancellationToken ct) => Task.Run(() =>
    {
        if (SCardEstablishContext(ScopeUser, IntPtr.Zero, IntPtr.Zero, out var ctx) != 0) return null;
        // Cancelling the token calls SCardCancel, so a blocked status call returns the Cancelled
        // code instead of waiting out the timeout.
        using var cancel = ct.Register(() => SCardCancel(ctx));
        try
        {
            // Readers are listed once, so a reader attached during the wait is not watched.
            var states = List(ctx).Select(r => new ReaderState { Reader = r, CurrentState = StateUnaware, Atr = new byte[36] }).ToArray();
            // With no readers there is nothing to wait on, so the method returns null at once, the
            // same as a timeout.
            if (states.Length == 0) return null;
            var until = DateTime.UtcNow + timeout;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                // The time left is recomputed each round. For example, a 5000 ms timeout with 1200
                // ms spent gives 3800. Past the deadline it is 0.
                var left = (int)Math.Max(0, (until - DateTime.UtcNow).TotalMilliseconds);
                var rc = SCardGetStatusChangeW(ctx, left, states, states.Length);
                if (rc == Timeout) return null;
                if (rc == Cancelled) throw new OperationCanceledException(ct);
                if (rc != 0) throw new InvalidOperationException($"SCardGetStatusChange 0x{rc:X8}");
                for (var i = 0; i < states.Length; i++)
                {
                    var changed = (states[i].EventState & StateChanged) != 0;
                    // The reported state becomes the known state, without the Changed bit, so the
                    // next call blocks until something changes again.
                    states[i].CurrentState = states[i].EventState & ~StateChanged;
                    // When ReadUid gives null, for example because the card was pulled away, the
                    // loop keeps waiting for another card.
                    if (changed && (states[i].EventState & StatePresent) != 0 && ReadUid(ctx, states[i].Reader) is { } uid)
                        return uid;
                }
            }
        }
        finally { SCardReleaseContext(ctx); }
    }, ct);

    private static string? ReadUid(IntPtr ctx, string reader)
    {
        // A failed connect gives null, and the caller's loop carries on.
        if (SCardConnectW(ctx, reader, ShareShared, ProtocolAny, out var card, out var protocol) != 0) return null;
        try
        {
            // This reuses the protocol the connect negotiated.
            var send = new IoRequest { Protocol = protocol, Length = (uint)Marshal.SizeOf<IoRequest>() };
            byte[] apdu = [0xFF, 0xCA, 0x00, 0x00, 0x00];
            // 258 bytes holds the largest short answer: 256 data bytes plus the two status bytes.
            var answer = new byte[258];
            var length = answer.Length;
            // At least 3 bytes are needed: one UID byte plus the two status bytes.
            if (SCardTransmit(card, ref send, apdu, apdu.Length, IntPtr.Zero, answer, ref length) != 0 || length < 3) return null;
            if (answer[length - 2] != 0x90 || answer[length - 1] != 0x00) return null;
            // The status bytes are dropped. For example, the answer 04 A2 1B 90 00 (length 5)
            // gives "04A21B".
            return Convert.ToHexString(answer, 0, length - 2);
        }
        finally { SCardDisconnect(card, LeaveCard); }
    }
}
