/*
 * Keeps the sales finished while the database was unreachable on this machine, each as one
 * protected file, with a persisted sequence for their offline numbers (T1-X0001, …), until
 * OutboxSync has posted them.
 */
using System.Text.Json;
using IxneMex.Domain.Sales;

namespace IxneMex.Application.Sales;

public sealed class SaleOutbox(string folder, Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect)
{
    private readonly object _gate = new();

    /// <summary>Sales waiting to be posted.</summary>
    public int Count => Directory.Exists(folder) ? Directory.GetFiles(folder, "*.sale").Length : 0;

    /// <summary>
    /// The next offline number for the terminal, from a sequence kept in the folder, so a restart
    /// never hands a number out twice: the terminal's code, "-X" and four digits or more.
    /// </summary>
    public string NextNumber(string terminalCode)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, "sequence");
            var n = File.Exists(file) && long.TryParse(File.ReadAllText(file), out var v) ? v : 1;
            File.WriteAllText(file, (n + 1).ToString());
            return $"{terminalCode}-X{n:0000}";
        }
    }

    /// <summary>Stores the sale, protected, as one file named by its id.</summary>
    public void Save(Sale sale)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, $"{sale.Id:N}.sale");
            File.WriteAllBytes(path + ".tmp", protect(JsonSerializer.SerializeToUtf8Bytes(sale)));
            File.Move(path + ".tmp", path, true);
        }
    }

    /// <summary>The queued sales, oldest first.</summary>
    public IReadOnlyList<Sale> Pending()
        => Directory.Exists(folder)
            ? Directory.GetFiles(folder, "*.sale").OrderBy(File.GetLastWriteTimeUtc)
                .Select(f => JsonSerializer.Deserialize<Sale>(unprotect(File.ReadAllBytes(f)))!).ToList()
            : [];

    /// <summary>Takes a posted sale out of the queue.</summary>
    public void Remove(Guid saleId) => File.Delete(Path.Combine(folder, $"{saleId:N}.sale"));
}
