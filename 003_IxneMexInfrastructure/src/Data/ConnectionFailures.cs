using System.ComponentModel;
using Microsoft.Data.SqlClient;

namespace IxneMex.Infrastructure.Data;

/// <summary>Transport-level classification of a failed database connection attempt. Errors whose
/// numbers are not listed (such as login/permission failures) are not counted.</summary>
public static class ConnectionFailures
{
    // -2/-1 client timeout, 2/53 server not found, 64/121/233 transport errors, 258 timeout,
    // 1231 network unreachable, 4060 database unavailable, 10053/10054/10060/10061 socket,
    // 11001 host unknown, 40613 Azure database not available.
    private static readonly HashSet<int> Numbers =
    [
        -2, -1, 2, 53, 64, 121, 233, 258, 1231, 4060,
        10053, 10054, 10060, 10061, 11001, 40613,
    ];

    public static bool IsConnectionFailure(Exception e)
    {
        for (var x = e; x is not null; x = x.InnerException)
        {
            if (x is SqlException se && (se.Errors.Cast<SqlError>().Any(err => Numbers.Contains(err.Number)) || Numbers.Contains(se.Number)))
                return true;
            if (x is TimeoutException or Win32Exception) return true;
            if (x is AggregateException agg && agg.InnerExceptions.Any(IsConnectionFailure)) return true;
        }
        return false;
    }
}
