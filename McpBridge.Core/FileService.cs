/*
 * Provides file tools over absolute paths: paged directory listing, chunked reading of UTF-8 text,
 * name or line search over a folder tree, and creating folders, writing files and editing one
 * fragment of a file. Every public method first passes its path through Absolute. Every refusal is
 * an exception whose message is a short code. Read, Write, Edit and Save share one checksum, the
 * SHA-256 of the file's bytes. A caller passes back the checksum it last saw, and the call is
 * refused if the bytes have changed since.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace McpBridge.Core;

public sealed class FileService
{
    /// <summary>
    /// Writes no byte order mark, and throws on invalid bytes or lone surrogates instead of
    /// substituting replacement characters; Decode turns that throw into null.
    /// </summary>
    private static readonly UTF8Encoding Strict = new(false, true);
    // Ordinal ignoring case; names that differ only in case fall back to ordinal order, so a
    // cursor never skips one of them.
    private static readonly Comparer<string> Names = Comparer<string>.Create((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a, b) is var c and not 0 ? c : string.CompareOrdinal(a, b));

    public static string Absolute(string path)
    {
        // A relative path is refused rather than resolved against the process's working directory;
        // GetFullPath then folds . and .. segments, so /a/../b becomes /b.
        if (!Path.IsPathFullyQualified(path)) throw new ArgumentException("path_not_absolute");
        return Path.GetFullPath(path);
    }

    public DirectoryPage List(string path, string? cursor, int limit)
    {
        path = Absolute(path);
        if (limit is < 1 or > 1000) throw new ArgumentException("invalid_limit");
        if (!Directory.Exists(path)) throw new DirectoryNotFoundException("directory_missing");
        // The cursor is the name of the last entry already given, and only names after it under
        // Names are kept; one entry beyond the page is taken to learn whether more remain. With
        // A.txt, b.txt and c and limit 2, the page is A.txt and b.txt with cursor b.txt, and the
        // next call yields c alone with no cursor.
        var entries = new DirectoryInfo(path).EnumerateFileSystemInfos().Select(e => new FileEntry(e.Name, e is DirectoryInfo))
            .Where(e => cursor is null || Names.Compare(e.Name, cursor) > 0).OrderBy(e => e.Name, Names).Take(limit + 1).ToArray();
        return new(entries[..Math.Min(limit, entries.Length)], entries.Length > limit ? entries[limit - 1].Name : null);
    }

    public FileChunk Read(string path, int offset, int limit, string? checksum)
    {
        path = Absolute(path);
        if (!File.Exists(path)) throw new FileNotFoundException("file_missing");
        var bytes = File.ReadAllBytes(path);
        var text = Decode(bytes) ?? throw new InvalidOperationException("not_utf8_text");
        var current = Checksum(bytes);
        if (checksum is not null && checksum != current) throw new InvalidOperationException("checksum_mismatch");
        // Offset and limit count UTF-16 characters of the decoded text, not bytes, and are checked
        // only after the checksum; an offset equal to the length gives an empty chunk.
        if (offset < 0 || offset > text.Length || limit is < 1 or > 32000) throw new ArgumentException("invalid_range");
        int end = Math.Min(text.Length, offset + limit);
        return new(path, current, text[offset..end], offset, end < text.Length ? end : null);
    }

    public SearchPage Search(string path, string query, string mode, string? cursor, int limit, CancellationToken cancellationToken)
    {
        path = Absolute(path);
        if (string.IsNullOrEmpty(query)) throw new ArgumentException("invalid_query");
        if (mode is not ("files" or "text")) throw new ArgumentException("invalid_mode");
        if (limit is < 1 or > 1000) throw new ArgumentException("invalid_limit");
        int skip = 0;
        // The cursor is the decimal count of matches already passed, so each page walks the tree
        // again from the start and skips that many.
        if (cursor is not null && (!int.TryParse(cursor, out skip) || skip < 0)) throw new ArgumentException("invalid_cursor");
        if (!Directory.Exists(path)) throw new DirectoryNotFoundException("directory_missing");
        var hits = new List<SearchHit>();
        var clock = Stopwatch.StartNew();
        int found = 0, skipped = 0;
        bool incomplete = false;
        Visit(new DirectoryInfo(path));
        // One hit past the page is collected, so a next cursor is given only when more remain.
        return new([.. hits.Take(limit)], found > skip + limit ? (skip + limit).ToString() : null, incomplete, skipped);

        // Returns false once the walk must stop: the page is full, or it was cancelled or ran
        // out of time.
        bool Visit(DirectoryInfo folder)
        {
            FileSystemInfo[] entries;
            try { entries = folder.GetFileSystemInfos(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { skipped++; return true; }
            foreach (var entry in entries.OrderBy(e => e.Name, Names))
            {
                if (cancellationToken.IsCancellationRequested || clock.Elapsed > TimeSpan.FromSeconds(10)) { incomplete = true; return false; }
                // Symbolic links and other reparse points, files or folders alike, are passed
                // over, so a linked folder is not walked a second time.
                if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                if (entry is DirectoryInfo sub)
                {
                    // These three names are matched exactly and case-sensitively; a false from the
                    // subfolder stops every level above it.
                    if (sub.Name is not ("bin" or "obj" or "node_modules") && !Visit(sub)) return false;
                }
                else if (mode == "files")
                {
                    if (entry.Name.Contains(query, StringComparison.OrdinalIgnoreCase) && !Hit(new(entry.FullName, null, entry.Name))) return false;
                }
                else
                {
                    string? text = null;
                    try { text = Decode(File.ReadAllBytes(entry.FullName)); }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                    if (text is null) { skipped++; continue; }
                    var lines = text.Split('\n');
                    for (int i = 0; i < lines.Length; i++)
                        if (lines[i].Contains(query, StringComparison.OrdinalIgnoreCase) && !Hit(new(entry.FullName, i + 1, lines[i].TrimEnd('\r')))) return false;
                }
            }
            return true;
        }

        bool Hit(SearchHit hit)
        {
            // found counts every match in walk order, and only matches past the first skip are
            // kept. With skip 0 and limit 1, the first match makes found 1 and returns true; the
            // second is also kept, makes found 2 and returns false, so the page shows one hit with
            // cursor 1.
            if (found++ >= skip) hits.Add(hit);
            return found <= skip + limit;
        }
    }

    public FileEntry CreateDirectory(string path)
    {
        path = Absolute(path);
        Directory.CreateDirectory(path);
        return new(path, true);
    }

    public FileChunk Write(string path, string text, string? expectedChecksum)
    {
        path = Absolute(path);
        if (!Directory.Exists(Path.GetDirectoryName(path))) throw new DirectoryNotFoundException("parent_missing");
        if (File.Exists(path))
        {
            // An existing file is replaced only by a caller naming its current checksum, and a new
            // file must come with none, so a write cannot overwrite a file created or changed in
            // the meantime.
            if (expectedChecksum is null) throw new InvalidOperationException("checksum_required");
            if (expectedChecksum != Checksum(File.ReadAllBytes(path))) throw new InvalidOperationException("checksum_mismatch");
        }
        else if (expectedChecksum is not null) throw new InvalidOperationException("checksum_mismatch");
        return Save(path, text);
    }

    public FileChunk Edit(string path, string expected, string replacement, string checksum)
    {
        path = Absolute(path);
        if (!File.Exists(path)) throw new FileNotFoundException("file_missing");
        var bytes = File.ReadAllBytes(path);
        if (checksum != Checksum(bytes)) throw new InvalidOperationException("checksum_mismatch");
        var text = Decode(bytes) ?? throw new InvalidOperationException("not_utf8_text");
        int at = expected.Length == 0 ? -1 : text.IndexOf(expected, StringComparison.Ordinal);
        if (at < 0) throw new InvalidOperationException("fragment_not_found");
        // The second search starts one character after the first match, so overlapping occurrences
        // count: aa in aaa is found at 0 and again at 1, and the edit is refused.
        if (text.IndexOf(expected, at + 1, StringComparison.Ordinal) >= 0) throw new InvalidOperationException("fragment_not_unique");
        return Save(path, text[..at] + replacement + text[(at + expected.Length)..]);
    }

    // The returned chunk stands at the end of the new file and carries its checksum.
    private static FileChunk Save(string path, string text)
    {
        // Encoding throws on a lone surrogate before anything is written.
        var bytes = Strict.GetBytes(text);
        File.WriteAllBytes(path, bytes);
        return new(path, Checksum(bytes), "", text.Length, null);
    }

    private static string? Decode(byte[] bytes)
    {
        try { return Strict.GetString(bytes); }
        catch (DecoderFallbackException) { return null; }
    }

    private static string Checksum(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
}
