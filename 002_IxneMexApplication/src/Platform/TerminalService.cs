/*
 * Registers this machine as a till: its row in Terminals is found by machine name or created with
 * the next code (T1, T2, …), stamped with the time and version, and its code is handed to the
 * session, which every sale and shift reads.
 */
using Microsoft.EntityFrameworkCore;
using IxneMex.Application.Abstractions;
using IxneMex.Application.Common;
using IxneMex.Application.Security;
using IxneMex.Domain.Platform;

namespace IxneMex.Application.Platform;

public sealed class TerminalService(IAppDbContextFactory factory, ISessionContext session, IClock clock)
{
    public async Task<string> EnsureThisTerminalAsync(string machineName)
    {
        await using var db = factory.Create();
        var terminal = await db.Terminals.FirstOrDefaultAsync(t => t.MachineName == machineName);
        if (terminal is null)
        {
            terminal = new Terminal { Code = $"T{await Counters.NextAsync(db, "terminal.next")}", MachineName = machineName };
            db.Terminals.Add(terminal);
        }
        terminal.LastSeenUtc = clock.UtcNow;
        terminal.AppVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3);
        await db.SaveChangesAsync();
        session.SetTerminal(terminal.Code);
        return terminal.Code;
    }

    public async Task<IReadOnlyList<Terminal>> ListAsync()
    {
        await using var db = factory.Create();
        return await db.Terminals.AsNoTracking().OrderBy(t => t.Code).ToListAsync();
    }
}
