/*
 * Writes and reads the encrypted backup format: an 8-byte magic, a 4-byte little-endian header
 * length, the JSON header in clear, then chunk records of a 4-byte length, the ciphertext and a
 * 16-byte tag. EncryptAsync hashes the whole plain stream, builds the header with a fresh salt and
 * nonce prefix, then encrypts chunk by chunk. DecryptAsync reads the header through
 * ReadHeaderCore, derives the same key from the header's salt and rounds, and walks chunks until
 * the header's size is reached. Both sides must build Nonce and Aad identically, since every tag
 * depends on them.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace IxneMex.Application.Backup;

/// <summary>
/// The .nvb bundle.
///
/// The whole archive goes through AES-GCM in chunks. Every chunk's nonce
/// is a fixed 4 random bytes, followed by that chunk's position in
/// 64 bits, and the tag also checks that this is really chunk number N:
/// swapping chunks around does not work. The last chunk also covers the
/// final flag — cutting the tail off does not work either, and the
/// SHA-256 from the header is there for checking again on the other side.
///
/// The key is PBKDF2 over the password, 310000 rounds.
/// </summary>
public static class BackupFile
{
    public const string Extension = ".nvb";
    public const int Iterations = 310_000;
    public const int ChunkSize = 1024 * 1024;

    static readonly byte[] Magic = "NVPBAK01"u8.ToArray();

    /// <summary>The key from the password: PBKDF2, 32 bytes.</summary>
    public static byte[] DeriveKey(string password, byte[] salt, int iterations)
        => Rfc2898DeriveBytes.Pbkdf2(System.Text.Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, 32);

    /// <summary>Writes the encrypted file into <paramref name="output"/>.</summary>
    public static async Task<BackupHeader> EncryptAsync(Stream plain, Stream output, string password,
        BackupHeader info, CancellationToken ct = default)
    {
        // Fresh for every backup, so the same password on two backups gives different keys; both
        // go into the header as Base64 so DecryptAsync can rebuild the key and the nonces.
        var salt = RandomNumberGenerator.GetBytes(16);
        var prefix = RandomNumberGenerator.GetBytes(4);

        // The plain stream must be seekable: it is read once for the SHA-256, then rewound again
        // before encryption.
        plain.Position = 0;
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(plain, ct));

        var header = info with
        {
            Version = 1, PlainSize = plain.Length, Sha256 = hash,
            Salt = Convert.ToBase64String(salt),
            Iterations = Iterations, ChunkSize = ChunkSize,
            NoncePrefix = Convert.ToBase64String(prefix),
        };
        // These exact bytes are written to the file and also fed into every chunk's Aad, so
        // changing any header field makes the tag check fail.
        var headerBytes = JsonSerializer.SerializeToUtf8Bytes(header);

        await output.WriteAsync(Magic, ct);
        await output.WriteAsync(Int(headerBytes.Length), ct);
        await output.WriteAsync(headerBytes, ct);

        using var aes = new AesGcm(DeriveKey(password, salt, Iterations), 16);
        plain.Position = 0;
        var buffer = new byte[ChunkSize];
        var cipher = new byte[ChunkSize];
        var tag = new byte[16];
        long index = 0;
        long remaining = plain.Length;
        // A do-while so an empty database still yields one chunk of length 0 flagged last.
        // Example: 2.5 MiB gives chunks 0, 1 and 2 of 1 MiB, 1 MiB and 0.5 MiB, only chunk 2
        // flagged last; exactly 2 MiB gives two chunks with the second flagged last and no empty
        // trailing chunk.
        do
        {
            // Asks only for the bytes still owed, so the final chunk comes out short and reading
            // never goes past PlainSize.
            var n = await ReadFullAsync(plain, buffer, (int)Math.Min(ChunkSize, remaining), ct);
            remaining -= n;
            var last = remaining == 0;
            aes.Encrypt(Nonce(prefix, index), buffer.AsSpan(0, n), cipher.AsSpan(0, n), tag, Aad(headerBytes, index, last));
            await output.WriteAsync(Int(n), ct);
            await output.WriteAsync(cipher.AsMemory(0, n), ct);
            await output.WriteAsync(tag, ct);
            index++;
        } while (remaining > 0);

        return header;
    }

    /// <summary>Just the front part: to show the info, to compare to a store actually selected.</summary>
    public static BackupHeader ReadHeader(Stream input) => ReadHeaderCore(input).Header;

    /// <summary>Opens it into a stream. <see cref="BackupPasswordException"/> when the
    /// key is wrong or the stream was changed.</summary>
    public static async Task<BackupHeader> DecryptAsync(Stream input, Stream output, string password,
        CancellationToken ct = default)
    {
        var (header, headerBytes) = ReadHeaderCore(input);
        var prefix = Convert.FromBase64String(header.NoncePrefix);
        // Salt and rounds are taken from the header, so a file written with another Iterations
        // value still opens.
        using var aes = new AesGcm(DeriveKey(password, Convert.FromBase64String(header.Salt), header.Iterations), 16);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        var lenBuf = new byte[4];
        var tag = new byte[16];
        var cipher = new byte[header.ChunkSize];
        var plain = new byte[header.ChunkSize];
        long index = 0, written = 0;
        bool last;
        do
        {
            // A cut-off tail is caught here and not as a "wrong password" — the length reads short, or it runs into the end of the stream.
            if (await ReadFullAsync(input, lenBuf, 4, ct) != 4) throw new InvalidDataException("backup file is cut");
            var n = BinaryPrimitives.ReadInt32LittleEndian(lenBuf);
            if (n < 0 || n > header.ChunkSize) throw new InvalidDataException("bad chunk");
            if (await ReadFullAsync(input, cipher, n, ct) != n || await ReadFullAsync(input, tag, 16, ct) != 16)
                throw new InvalidDataException("backup file is cut");

            // The last chunk is the one that reaches the size given in the header.
            last = written + n == header.PlainSize;
            // The AAD is rebuilt from the raw header bytes read from the file, not a re-serialised
            // header, so it matches what EncryptAsync authenticated byte for byte.
            try { aes.Decrypt(Nonce(prefix, index), cipher.AsSpan(0, n), tag, plain.AsSpan(0, n), Aad(headerBytes, index, last)); }
            catch (AuthenticationTagMismatchException) when (index == 0) { throw new BackupPasswordException(); }
            // When it already breaks on the first chunk, it is the password. Midway it is a changed stream.
            catch (AuthenticationTagMismatchException) { throw new InvalidDataException("backup file was changed"); }
            // Each chunk reaches output as soon as its tag checks, before the final SHA-256 check;
            // when a later step throws, output already holds the earlier chunks and the caller has
            // to discard them.
            await output.WriteAsync(plain.AsMemory(0, n), ct);
            hash.AppendData(plain, 0, n);
            written += n;
            index++;
        } while (!last);

        // Only checked on seekable input; there, bytes left after the last chunk are rejected.
        if (input.CanSeek && input.Position != input.Length)
            throw new InvalidDataException("extra data after the backup");
        if (Convert.ToHexString(hash.GetHashAndReset()) != header.Sha256)
            throw new InvalidDataException("checksum mismatch");
        return header;
    }

    /// <summary>
    /// Returns the raw JSON with the parsed header because DecryptAsync needs those exact bytes for
    /// the AAD. A short read, wrong magic, length outside 1 to 65536, null JSON or a Version other
    /// than 1 all raise InvalidDataException.
    /// </summary>
    static (BackupHeader Header, byte[] Raw) ReadHeaderCore(Stream input)
    {
        var magic = new byte[8];
        if (input.Read(magic) != 8 || !magic.SequenceEqual(Magic)) throw new InvalidDataException("not a NORVÉA backup");
        var lenBuf = new byte[4];
        if (input.Read(lenBuf) != 4) throw new InvalidDataException("cut header");
        var len = BinaryPrimitives.ReadInt32LittleEndian(lenBuf);
        if (len <= 0 || len > 64 * 1024) throw new InvalidDataException("bad header");
        var raw = new byte[len];
        if (input.ReadAtLeast(raw, len, throwOnEndOfStream: false) != len) throw new InvalidDataException("cut header");

        var h = JsonSerializer.Deserialize<BackupHeader>(raw) ?? throw new InvalidDataException("bad header");
        if (h.Version != 1) throw new InvalidDataException("unknown backup version");
        return (h, raw);
    }

    static byte[] Int(int v) { var b = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, v); return b; }

    /// <summary>
    /// 12-byte nonce: the 4-byte prefix, then the chunk index as 8 little-endian bytes; index 3
    /// gives the prefix followed by 03 00 00 00 00 00 00 00.
    /// </summary>
    static byte[] Nonce(byte[] prefix, long index)
    {
        var n = new byte[12];
        prefix.CopyTo(n, 0);
        BinaryPrimitives.WriteInt64LittleEndian(n.AsSpan(4), index);
        return n;
    }

    /// <summary>The header together with the chunk's number and the final flag: from there the whole thing
    /// is not reusable — neither between two backups, nor when the middle is cut out.</summary>
    static byte[] Aad(byte[] header, long index, bool last)
    {
        // Layout is the header bytes, then the index as 8 little-endian bytes, then one flag byte:
        // 1 for the last chunk, 0 otherwise.
        var aad = new byte[header.Length + 8 + 1];
        header.CopyTo(aad, 0);
        BinaryPrimitives.WriteInt64LittleEndian(aad.AsSpan(header.Length), index);
        aad[^1] = last ? (byte)1 : (byte)0;
        return aad;
    }

    /// <summary>
    /// Loops because ReadAsync may return fewer bytes than asked; a result below count means the
    /// stream ended, which callers treat as a cut file.
    /// </summary>
    static async Task<int> ReadFullAsync(Stream s, byte[] buffer, int count, CancellationToken ct)
    {
        int read = 0;
        while (read < count)
        {
            var n = await s.ReadAsync(buffer.AsMemory(read, count - read), ct);
            if (n == 0) break;
            read += n;
        }
        return read;
    }
}

/// <summary>
/// Raised only when the first chunk fails its tag, which DecryptAsync takes as a wrong password
/// rather than a changed file.
/// </summary>
public sealed class BackupPasswordException : Exception
{
    public BackupPasswordException() : base("wrong backup password") { }
}
