/*
 * Loads and saves one terminal's receipt-printer and cash-drawer settings as key/value rows, and
 * records cash-drawer openings in the audit trail. A read maps each stored string back to a typed
 * HardwareSettings, with a fallback for every missing or malformed value. GetAsync caches the last
 * successful read on the service instance. A save checks the permission and the printer name,
 * upserts each key and stages an audit row on the same context, so one SaveChangesAsync commits
 * both.
 */
using IxneMex.Application.Abstractions;
using IxneMex.Application.Common;
using IxneMex.Application.Security;
using IxneMex.Domain.Platform;
using Microsoft.EntityFrameworkCore;

namespace IxneMex.Application.Platform;

public sealed record HardwareSettings(
    PrinterMode Mode, string? PrinterName, int PaperMm, bool KickDrawer, string FooterAr, string FooterEn) {
    public static HardwareSettings Defaults => new(
        PrinterMode.None, null, 80, true, "شكراً لزيارتكم", "Thank you for shopping with us");

    /// <summary>
    /// Any PaperMm other than 58 yields 576, so 58 gives 384 dots and 80, or any unexpected width,
    /// gives 576.
    /// </summary>
    public int DotsWidth => PaperMm == 58 ? 384 : 576;   // ESC/POS for 203dpi
}

// App settings are PER-TERMINAL: each workstation owns its printer and drawer,
// no matter whose session is using it. Keys are namespaced with the terminal
// code so two terminals can never overwrite each other's hardware config.
//
// Least-privilege: saving settings needs "settings.manage".
public sealed class HardwareSettingsService {
    private readonly IAppDbContextFactory _factory;
    private readonly ISessionContext _session;
    private readonly AuditService _audit;

    public HardwareSettingsService(IAppDbContextFactory factory, ISessionContext session, AuditService audit) {
        _factory = factory;
        _session = session;
        _audit = audit;
    }

    private string Key(string name) => $"hw.{_session.TerminalCode}.{name}";

    // Last successfully loaded settings. If a read fails (DB hiccup, lock),
    // sales must keep printing with the config already in use — never revert
    // to "no printer" silently.
    private HardwareSettings? _lastGood;

    /// <summary>
    /// A failed read returns the cached settings only after an earlier read has succeeded. On a
    /// first failure nothing is cached, the filter is false, and the exception reaches the caller.
    /// </summary>
    public async Task<HardwareSettings> GetAsync() {
        try {
            var s = await ReadAsync();
            return _lastGood = s;
        }
        catch (Exception) when (_lastGood is not null) {
            return _lastGood;
        }
    }

    /// <summary>
    /// Footer keys carry no terminal code, so all terminals share the footers, while printer and
    /// drawer keys are per terminal. An absent or unparsable mode becomes None, a blank name
    /// becomes null, any paper value but "58" becomes 80, and the drawer kicks unless the stored
    /// value is exactly "false".
    /// </summary>
    private async Task<HardwareSettings> ReadAsync() {
        await using var db = _factory.Create();
        var keys = new[] { Key("printer.mode"), Key("printer.name"), Key("printer.paper"), Key("drawer"),
            "receipt.footer.ar", "receipt.footer.en" };
        var rows = await db.Settings.Where(s => keys.Contains(s.Key)).ToDictionaryAsync(s => s.Key, s => s.Value);
        return new HardwareSettings(
            Enum.TryParse<PrinterMode>(rows.GetValueOrDefault(Key("printer.mode")), out var mode) ? mode : PrinterMode.None,
            string.IsNullOrWhiteSpace(rows.GetValueOrDefault(Key("printer.name"))) ? null : rows[Key("printer.name")],
            rows.GetValueOrDefault(Key("printer.paper")) == "58" ? 58 : 80,
            rows.GetValueOrDefault(Key("drawer")) != "false",
            rows.GetValueOrDefault("receipt.footer.ar") ?? HardwareSettings.Defaults.FooterAr,
            rows.GetValueOrDefault("receipt.footer.en") ?? HardwareSettings.Defaults.FooterEn);
    }

    /// <summary>
    /// Paper is only ever stored as 58 or 80, and names and footers are trimmed. Existing rows are
    /// updated and missing ones are added, so a first save creates all six keys.
    /// </summary>
    public async Task<Result> SaveAsync(HardwareSettings s) {
        if (!_session.Has("settings.manage")) return Result.Fail("err.permission");
        if (s.Mode != PrinterMode.None && string.IsNullOrWhiteSpace(s.PrinterName))
            return Result.Fail("err.printer.name");
        await using var db = _factory.Create();
        var values = new Dictionary<string, string> {
            [Key("printer.mode")] = s.Mode.ToString(),
            [Key("printer.name")] = s.PrinterName?.Trim() ?? "",
            [Key("printer.paper")] = s.PaperMm == 58 ? "58" : "80",
            [Key("drawer")] = s.KickDrawer ? "true" : "false",
            ["receipt.footer.ar"] = s.FooterAr.Trim(),
            ["receipt.footer.en"] = s.FooterEn.Trim()
        };
        var keys = values.Keys.ToList();
        var existing = await db.Settings.Where(x => keys.Contains(x.Key))
            .ToDictionaryAsync(x => x.Key);
        foreach (var (k, v) in values)
            if (existing.TryGetValue(k, out var row)) row.Value = v;
            else db.Settings.Add(new AppSetting { Key = k, Value = v });
        _audit.Add(db, "settings.changed", "Hardware", _session.TerminalCode,
            $"{s.Mode} {s.PrinterName} {s.PaperMm}mm drawer={s.KickDrawer}");
        await db.SaveChangesAsync();
        return Result.Success;
    }

    public Task AuditDrawerAsync(string reason, int? approvedBy) => WriteDrawerAsync(reason, approvedBy);

    /// <summary>
    /// The reason goes into Details, so it is cut at 1000 characters, and the terminal code becomes
    /// the entity id.
    /// </summary>
    private async Task WriteDrawerAsync(string reason, int? approvedBy) {
        await using var db = _factory.Create();
        _audit.Add(db, "drawer.opened", "Terminal", _session.TerminalCode, reason, approvedBy);
        await db.SaveChangesAsync();
    }
}
