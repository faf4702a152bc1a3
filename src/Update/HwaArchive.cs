using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Milerex.Launcher.Update;

/// <summary>
/// The game's .hwa archive: a header ("HWA1", uint32 format version, int64 index offset), the
/// entry bytes as they are, and an index at that offset. All numbers are little-endian.
/// </summary>
internal sealed class HwaArchive : IDisposable
{
    private const uint FormatVersion = 1;
    private const int HeaderSize = 16;
    /// <summary>An index record without its name: length, offset, size, flags, SHA-256.</summary>
    private const int RecordSize = 2 + 8 + 8 + 4 + 32;
    private const int BufferSize = 1024 * 1024;
    private static ReadOnlySpan<byte> Magic => "HWA1"u8;
    /// <summary>Strict UTF-8: a name that does not encode or decode exactly is refused.</summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    private readonly FileStream _file;
    private readonly SafeFileHandle _handle;
    private readonly Dictionary<string, HwaEntry> _entries;

    private HwaArchive(FileStream file, Dictionary<string, HwaEntry> entries)
    {
        _file = file;
        // Taken once: positional reads on the handle are safe from parallel workers.
        _handle = file.SafeFileHandle;
        _entries = entries;
    }

    /// <summary>
    /// Opens an archive for reading. A missing file gives <see langword="null"/> with no reason; a
    /// file that cannot be read as an archive gives <see langword="null"/> and says why.
    /// </summary>
    public static HwaArchive? TryOpen(string path, out string? unreadable)
    {
        unreadable = null;
        if (!File.Exists(path)) return null;
        FileStream? file = null;
        try
        {
            file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
            return new HwaArchive(file, ReadIndex(file));
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            file?.Dispose();
            unreadable = ex is InvalidDataException ? ex.Message : "cannot be opened: " + ex.GetType().Name;
            return null;
        }
    }

    /// <summary>The entries by name, compared ignoring case.</summary>
    public IReadOnlyDictionary<string, HwaEntry> Entries => _entries;

    /// <summary>The entry stored under <paramref name="path"/> (any case), or <see langword="null"/>.</summary>
    public HwaEntry? Find(string path) => _entries.GetValueOrDefault(path);

    /// <summary>Lower-case hex SHA-256 of the entry's stored bytes. Safe to call in parallel.</summary>
    public string HashEntry(HwaEntry entry)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long at = entry.Offset, left = entry.Size;
            while (left > 0)
            {
                var read = RandomAccess.Read(_handle, buffer.AsSpan(0, (int)Math.Min(buffer.Length, left)), at);
                // The file shrank since it was opened: the digest of what is there will not match.
                if (read == 0) break;
                hash.AppendData(buffer, 0, read);
                at += read;
                left -= read;
            }
            return Convert.ToHexStringLower(hash.GetHashAndReset());
        }
        finally { ArrayPool<byte>.Shared.Return(buffer); }
    }

    public void Dispose() => _file.Dispose();

    /// <summary>
    /// Makes the archive hold exactly the <paramref name="wanted"/> entries it already has plus
    /// <paramref name="adds"/> (which replace entries of the same name). Unreadable or missing
    /// archives are written fresh. On failure or cancellation the old archive is left as it was.
    /// </summary>
    /// <param name="step">Called once per add, after its bytes are written.</param>
    /// <param name="copied">Given the byte count of each add once it is written.</param>
    /// <exception cref="IOException">Also for a bad add (name, hash, staged file of the wrong size).</exception>
    public static HwaCommit Commit(string archivePath, IReadOnlySet<string> wanted, IReadOnlyCollection<HwaAdd> adds,
        CancellationToken ct, Action? step, Action<long>? copied)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            var added = CheckAdds(adds);
            var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
            try
            {
                if (!File.Exists(archivePath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(archivePath))!);
                    Rewrite(archivePath, null, [], adds, buffer, ct, step, copied);
                    return HwaCommit.Rewritten;
                }
                // Held exclusively from reading the index to the last write, so nothing changes under us.
                var file = new FileStream(archivePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 64 * 1024);
                try
                {
                    Dictionary<string, HwaEntry>? old;
                    try { old = ReadIndex(file); }
                    catch (InvalidDataException) { old = null; }
                    // Only pure additions append. A replaced entry counts as dropped and forces a
                    // rewrite, so the only dead bytes an archive ever carries are superseded indexes.
                    if (old is not null && old.Keys.All(wanted.Contains) && !old.Keys.Any(added.Contains))
                    {
                        if (adds.Count > 0) Append(file, [.. old.Values], adds, buffer, ct, step, copied);
                        return HwaCommit.Appended;
                    }
                    // Carried entries keep their flags: their bytes are copied as they are.
                    var keep = old?.Values.Where(e => wanted.Contains(e.Name) && !added.Contains(e.Name)).ToList() ?? [];
                    Rewrite(archivePath, file, keep, adds, buffer, ct, step, copied);
                    return HwaCommit.Rewritten;
                }
                finally { file.Dispose(); }
            }
            finally { ArrayPool<byte>.Shared.Return(buffer); }
        }
        catch (Exception ex) when (ex is not (IOException or UnauthorizedAccessException or OperationCanceledException))
        {
            throw new IOException($"{Path.GetFileName(archivePath)}: {ex.Message}", ex);
        }
    }

    /// <summary>Writes the adds and a new index after everything in the file, then points the header at it.</summary>
    private static void Append(FileStream file, List<HwaEntry> entries, IReadOnlyCollection<HwaAdd> adds,
        byte[] buffer, CancellationToken ct, Action? step, Action<long>? copied)
    {
        var end = file.Length;
        long indexAt;
        try
        {
            file.Position = end;
            WriteAdds(file, entries, adds, buffer, ct, step, copied);
            indexAt = WriteIndex(file, entries);
        }
        catch
        {
            // The header still points at the old index; cutting the tail restores the file exactly.
            try { file.SetLength(end); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            throw;
        }
        WriteIndexOffset(file, indexAt);
    }

    /// <summary>Writes a complete archive to a temporary file beside the old one, then moves it over.</summary>
    private static void Rewrite(string archivePath, FileStream? old, List<HwaEntry> keep, IReadOnlyCollection<HwaAdd> adds,
        byte[] buffer, CancellationToken ct, Action? step, Action<long>? copied)
    {
        var temp = archivePath + ".tmp";
        try
        {
            using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
            {
                WriteHeader(output);
                var entries = new List<HwaEntry>(keep.Count + adds.Count);
                foreach (var entry in keep)
                {
                    var at = output.Position;
                    CopyRange(old!.SafeFileHandle, entry.Offset, entry.Size, output, buffer, ct);
                    entries.Add(entry with { Offset = at });
                }
                WriteAdds(output, entries, adds, buffer, ct, step, copied);
                WriteIndexOffset(output, WriteIndex(output, entries));
            }
            // Closed first: a file still open cannot be replaced on Windows.
            old?.Dispose();
            File.Move(temp, archivePath, overwrite: true);
        }
        catch
        {
            try { File.Delete(temp); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }

    private static void WriteAdds(FileStream output, List<HwaEntry> entries, IReadOnlyCollection<HwaAdd> adds,
        byte[] buffer, CancellationToken ct, Action? step, Action<long>? copied)
    {
        foreach (var add in adds)
        {
            var at = output.Position;
            using (var staged = File.OpenHandle(add.StagedPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var length = RandomAccess.GetLength(staged);
                if (length != add.Size)
                    throw new IOException($"staged '{add.Path}' is {length} bytes, expected {add.Size}");
                CopyRange(staged, 0, add.Size, output, buffer, ct);
            }
            entries.Add(new HwaEntry(add.Path, at, add.Size, 0, add.Sha256));
            copied?.Invoke(add.Size);
            step?.Invoke();
        }
    }

    private static void CopyRange(SafeFileHandle from, long offset, long size, Stream to, byte[] buffer, CancellationToken ct)
    {
        while (size > 0)
        {
            ct.ThrowIfCancellationRequested();
            var read = RandomAccess.Read(from, buffer.AsSpan(0, (int)Math.Min(buffer.Length, size)), offset);
            if (read == 0) throw new EndOfStreamException("source ended early");
            to.Write(buffer, 0, read);
            offset += read;
            size -= read;
        }
    }

    /// <summary>Writes the index at the current position and flushes it to disk; returns where it starts.</summary>
    private static long WriteIndex(FileStream output, List<HwaEntry> entries)
    {
        var at = output.Position;
        using (var writer = new BinaryWriter(output, Utf8, leaveOpen: true))
        {
            writer.Write(entries.Count);
            foreach (var entry in entries)
            {
                var name = Utf8.GetBytes(entry.Name);
                writer.Write((ushort)name.Length);
                writer.Write(name);
                writer.Write(entry.Offset);
                writer.Write(entry.Size);
                writer.Write(entry.Flags);
                writer.Write(Convert.FromHexString(entry.Sha256));
            }
        }
        output.Flush(true);
        return at;
    }

    /// <summary>Magic and version, with an index offset of 0 until the index is written.</summary>
    private static void WriteHeader(FileStream output)
    {
        Span<byte> header = stackalloc byte[HeaderSize];
        Magic.CopyTo(header);
        BinaryPrimitives.WriteUInt32LittleEndian(header[4..], FormatVersion);
        BinaryPrimitives.WriteInt64LittleEndian(header[8..], 0);
        output.Write(header);
    }

    /// <summary>Points the header at the index - the last write of a commit.</summary>
    private static void WriteIndexOffset(FileStream output, long indexAt)
    {
        Span<byte> offset = stackalloc byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(offset, indexAt);
        output.Position = 8;
        output.Write(offset);
        output.Flush(true);
    }

    /// <summary>Reads and validates header and index.</summary>
    /// <exception cref="InvalidDataException">The file is not a readable archive; the message says why.</exception>
    private static Dictionary<string, HwaEntry> ReadIndex(FileStream file)
    {
        var length = file.Length;
        try
        {
            using var reader = new BinaryReader(file, Utf8, leaveOpen: true);
            file.Position = 0;
            if (length < HeaderSize) throw new InvalidDataException("too short for a header");
            if (!reader.ReadBytes(4).AsSpan().SequenceEqual(Magic)) throw new InvalidDataException("not an .hwa archive");
            var version = reader.ReadUInt32();
            if (version != FormatVersion) throw new InvalidDataException($"format version {version}, expected {FormatVersion}");
            var indexAt = reader.ReadInt64();
            if (indexAt < HeaderSize || indexAt > length - 4) throw new InvalidDataException("index offset out of range");
            file.Position = indexAt;
            var count = reader.ReadInt32();
            if (count < 0 || count > (length - indexAt - 4) / RecordSize) throw new InvalidDataException("bad entry count");
            var entries = new Dictionary<string, HwaEntry>(count, StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < count; i++)
            {
                var nameLength = reader.ReadUInt16();
                var nameBytes = reader.ReadBytes(nameLength);
                long offset = reader.ReadInt64(), size = reader.ReadInt64();
                var flags = reader.ReadUInt32();
                var hash = reader.ReadBytes(32);
                // ReadBytes returns what is there rather than throwing at the end of the file.
                if (nameBytes.Length < nameLength || hash.Length < 32) throw new EndOfStreamException();
                var name = Utf8.GetString(nameBytes);
                if (!IsValidName(name)) throw new InvalidDataException($"bad entry name '{name}'");
                if (size < 0 || offset < HeaderSize || offset > length - size)
                    throw new InvalidDataException($"'{name}' lies outside the file");
                if (!entries.TryAdd(name, new HwaEntry(name, offset, size, flags, Convert.ToHexStringLower(hash))))
                    throw new InvalidDataException($"'{name}' is listed twice");
            }
            return entries;
        }
        catch (EndOfStreamException) { throw new InvalidDataException("index is truncated"); }
        catch (DecoderFallbackException) { throw new InvalidDataException("entry name is not UTF-8"); }
    }

    /// <summary>The names of the adds, after checking each can be stored and read back.</summary>
    private static HashSet<string> CheckAdds(IReadOnlyCollection<HwaAdd> adds)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var add in adds)
        {
            if (!IsValidName(add.Path) || add.Size < 0 || add.Sha256.Length != 64 || !add.Sha256.All(Uri.IsHexDigit))
                throw new IOException($"cannot store '{add.Path}': bad name, size or hash");
            if (!names.Add(add.Path)) throw new IOException($"'{add.Path}' is added twice");
        }
        return names;
    }

    /// <summary>A '/'-separated relative name whose UTF-8 length fits the index's 16-bit field.</summary>
    private static bool IsValidName(string name) =>
        name.Length > 0 && !name.Contains('\\') && !name.Contains('\0')
        && Utf8.GetByteCount(name) <= ushort.MaxValue
        && name.Split('/').All(s => s.Length > 0 && s != "." && s != "..");
}

/// <summary>An entry to store: its name, the staged file holding its bytes, and its size and digest.</summary>
internal sealed record HwaAdd(string Path, string StagedPath, long Size, string Sha256);

/// <summary>How <see cref="HwaArchive.Commit"/> stored its changes.</summary>
internal enum HwaCommit { Appended, Rewritten }
