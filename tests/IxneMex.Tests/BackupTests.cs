/*
 * Checks the encrypted backup format and the folder handling built on it. EncryptAsync turns bytes
 * into a complete backup file under the shared Info header. The first test reads that header
 * without a password, then decrypts with the right password. It expects one exception type for a
 * wrong password and a different one for a changed byte. The second test fills a temporary folder
 * with copies of one small backup under timestamped names, plus one file that is not a backup, and
 * checks how BackupService lists and prunes them.
 */
using System.Security.Cryptography;
using IxneMex.Application.Backup;
using IxneMex.Infrastructure.Backup;
using IxneMex.Infrastructure.Data;

namespace IxneMex.Tests;

public class BackupTests
{
    /// <summary>
    /// Header written into every test backup; the first test reads its store name, kind and machine
    /// back out of the encrypted file.
    /// </summary>
    private static readonly BackupHeader Info = new(1, new DateTime(2026, 12, 15, 9, 0, 0, DateTimeKind.Utc),
        "متجر", "IxneMexPos", "1.0.0", "Daily", "TILL-1", 0, "", "", 0, 0, "");

    /// <summary>
    /// Encrypts entirely in memory and returns the whole file, header included, as a byte array
    /// that a test can read, decrypt or alter.
    /// </summary>
    private static async Task<byte[]> EncryptAsync(byte[] plain, string password = "Backup123")
    {
        using var output = new MemoryStream();
        await BackupFile.EncryptAsync(new MemoryStream(plain), output, password, Info);
        return output.ToArray();
    }

    [Fact]
    public async Task Backup_file_opens_with_its_password_and_refuses_a_wrong_one_or_a_changed_byte()
    {
        var plain = RandomNumberGenerator.GetBytes(BackupFile.ChunkSize + 1000);   // two chunks
        var file = await EncryptAsync(plain);

        var header = BackupFile.ReadHeader(new MemoryStream(file));   // no password needed
        // PlainSize must equal the length of the input, 1000 bytes more than one chunk.
        Assert.Equal(("متجر", "Daily", "TILL-1", (long)plain.Length), (header.StoreName, header.Kind, header.Machine, header.PlainSize));

        using var output = new MemoryStream();
        var opened = await BackupFile.DecryptAsync(new MemoryStream(file), output, "Backup123");
        Assert.Equal(plain, output.ToArray());
        // The reported hash is the upper-case hex of the SHA-256 of the decrypted bytes, as
        // Convert.ToHexString produces it.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(plain)), opened.Sha256);

        await Assert.ThrowsAsync<BackupPasswordException>(() =>
            BackupFile.DecryptAsync(new MemoryStream(file), Stream.Null, "Wrong123"));
        // Flipping the lowest bit of the byte twenty from the end must be reported as bad data,
        // not as a wrong password. It comes after the wrong-password check, so that check ran on
        // an intact file.
        file[^20] ^= 1;   // in the last chunk
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            BackupFile.DecryptAsync(new MemoryStream(file), Stream.Null, "Backup123"));
    }

    [Fact]
    public async Task Folder_lists_a_foreign_file_as_a_problem_and_prune_keeps_the_newest_and_every_safety_backup()
    {
        using var shop = new Shop();
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"ixnemex-bak-{Guid.NewGuid():N}")).FullName;
        try
        {
            // Registered as App.BuildServices does; listing and pruning need no database.
            var holder = new ConnectionHolder();
            var factory = new AppDbContextFactory(holder);
            var backups = new BackupService(holder, factory, shop.Session, shop.Audit, shop.Clock,
                new DatabaseInitializer(holder, factory), folder);

            // Five regular backups and one BeforeRestore backup. Pruning to 3 should remove the
            // two oldest regular files and keep the safety backup, even though it is older than
            // the three kept.
            string[] names = ["MELVATRO-20261210-233000.nvb", "MELVATRO-20261211-233000.nvb", "MELVATRO-20261212-090000-BeforeRestore.nvb",
                "MELVATRO-20261212-233000.nvb", "MELVATRO-20261213-233000.nvb", "MELVATRO-20261214-233000.nvb"];
            var file = await EncryptAsync([1, 2, 3]);
            foreach (var n in names) File.WriteAllBytes(Path.Combine(folder, n), file);
            File.WriteAllText(Path.Combine(folder, "other.nvb"), "not a backup");

            // Seven rows are expected, with the unreadable file last: it has no header and a
            // problem text instead.
            var rows = backups.ListFiles(folder, "");
            Assert.Equal(7, rows.Count);
            var foreign = rows[^1];
            Assert.Equal(("other.nvb", null), (foreign.FileName, foreign.Header));
            Assert.NotNull(foreign.Problem);
            // Each of the six real backups shows the store name from Info and no problem.
            Assert.All(rows.SkipLast(1), r => Assert.Equal(("متجر", null), (r.Header?.StoreName, r.Problem)));

            BackupService.Prune(folder, 3);
            // Expected survivors are the three newest regular files, the BeforeRestore file and
            // other.nvb, which Prune leaves alone. The names are sorted ordinally because
            // Directory.GetFiles returns them in no fixed order.
            Assert.Equal(["MELVATRO-20261212-090000-BeforeRestore.nvb", "MELVATRO-20261212-233000.nvb",
                "MELVATRO-20261213-233000.nvb", "MELVATRO-20261214-233000.nvb", "other.nvb"],
                Directory.GetFiles(folder).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        }
        finally { Directory.Delete(folder, true); }
    }
}
