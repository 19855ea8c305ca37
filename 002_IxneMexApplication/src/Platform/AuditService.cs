/*
 * Builds audit rows from the current session and clock and reads the newest rows back as flat
 * AuditRow records. Add only stages the row on the given context, so nothing is stored until that
 * context is saved. WriteAsync opens its own context and saves at once. RecentAsync checks the
 * "audit.view" permission before it queries.
 */
using Microsoft.EntityFrameworkCore;
using IxneMex.Application.Abstractions;
using IxneMex.Application.Common;
using IxneMex.Application.Security;
using IxneMex.Domain.Platform;

namespace IxneMex.Application.Platform;

// Dedicated audit trail. Every privileged action writes a
// row; approvals are recorded with who approved. Callers that already hold an
// open DbContext should call Add() rather than WriteAsync() so the audit row
// commits in the SAME transaction as the change it describes.
//
// User identity is snapshotted HERE at write time: the
// UserId/UserName/TerminalCode columns come from the authenticated session,
// not from a mutable reference. Optional overrides let a caller stamp an
// actor explicitly.
public sealed class AuditService {
    private readonly IAppDbContextFactory _factory;
    private readonly ISessionContext _session;
    private readonly IClock _clock;

    public AuditService(IAppDbContextFactory factory, ISessionContext session, IClock clock) {
        _factory = factory;
        _session = session;
        _clock = clock;
    }

    /// <summary>
    /// Actor fields take the explicit override first, then the session user; with neither, UserId
    /// stays null and UserName becomes empty. Details over 1000 characters keep only the first
    /// 1000, so a 1500-character text loses its last 500.
    /// </summary>
    public void Add(IAppDbContext db, string action, string? entity = null, string? entityId = null,
        string? details = null, int? approvedBy = null, string? userName = null, int? userId = null)
        => db.AuditLog.Add(new AuditEntry {
            AtUtc = _clock.UtcNow,
            UserId = userId ?? _session.User?.Id,                       // snapshot
            UserName = userName ?? _session.User?.UserName ?? "",        // snapshot
            TerminalCode = _session.TerminalCode,
            Action = action,
            Entity = entity,
            EntityId = entityId,
            Details = details is { Length: > 1000 } ? details[..1000] : details,
            ApprovedByUserId = approvedBy
        });

    public async Task WriteAsync(string action, string? entity = null, string? entityId = null, string? details = null) {
        await using var db = _factory.Create();
        Add(db, action, entity, entityId, details);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Without "audit.view" the caller gets an empty list, not an error, so a missing permission
    /// looks the same as an empty log. Ordering by descending Id puts the newest rows first; with
    /// Ids 1 to 120 and take 50, Ids 120 down to 71 come back.
    /// </summary>
    public async Task<IReadOnlyList<AuditRow>> RecentAsync(int take = 50) {
        if (!_session.Has("audit.view")) return Array.Empty<AuditRow>();   // least-privilege
        await using var db = _factory.Create();
        return await db.AuditLog.AsNoTracking().OrderByDescending(a => a.Id).Take(take)
            .Select(a => new AuditRow(a.AtUtc, a.UserName, a.TerminalCode, a.Action, a.Entity, a.EntityId, a.Details))
            .ToListAsync();
    }
}

public sealed record AuditRow(DateTime AtUtc, string UserName, string TerminalCode, string Action, string? Entity, string? EntityId, string? Details);
