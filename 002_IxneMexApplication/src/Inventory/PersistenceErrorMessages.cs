/*
 * The translation keys for a save that failed outside the stock rules, and the test that tells a
 * concurrent change from any other failure.
 */
using Microsoft.EntityFrameworkCore;

namespace IxneMex.Application.Inventory;

public static class PersistenceErrorMessages
{
    public const string ConcurrentSaveKey = "err.save.concurrent";
    public const string SaveFailedKey = "err.save.failed";

    public static bool IsConcurrencyConflict(Exception ex) => ex is DbUpdateConcurrencyException;
}
