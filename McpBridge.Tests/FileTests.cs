/*
 * Drives the file tools through the MCP client against each test's temporary root. Each test
 * builds files directly on disk, then checks the returned JSON or the error code. The tests cover
 * paging by list cursor, read offset and search cursor, the checksum rules that guard reads,
 * writes and edits, and the refusals for bad paths, ranges and non-UTF-8 files.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace McpBridge.Tests;

public sealed class FileTests : BridgeTest
{
    private string At(params string[] parts) => Path.Combine([Root, .. parts]);

    private static string Text(JsonElement element, string name) => element.GetProperty(name).GetString()!;

    /// <summary>
    /// A hit is printed as path:line:text; a files-mode hit has a null line, which prints as empty,
    /// giving path::name.
    /// </summary>
    private static string[] Hits(JsonElement page) => page.GetProperty("hits").EnumerateArray().Select(h => $"{Text(h, "path")}:{h.GetProperty("line")}:{Text(h, "text")}").ToArray();

    [Fact]
    public async Task ListDirectoryPagesWithCursor()
    {
        File.WriteAllText(At("b.txt"), ""); File.WriteAllText(At("A.txt"), ""); Directory.CreateDirectory(At("c"));
        // With limit 2 the first page ends at b.txt, which becomes the cursor; the second page
        // holds only c and gives no further cursor.
        var first = await Call("list_directory", ("path", Root), ("limit", 2));
        Assert.Equal(["A.txt", "b.txt"], first.GetProperty("entries").EnumerateArray().Select(e => Text(e, "name")));
        var second = await Call("list_directory", ("path", Root), ("cursor", Text(first, "next_cursor")));
        Assert.Equal("""[{"name":"c","directory":true}]""", second.GetProperty("entries").GetRawText());
        Assert.Equal(JsonValueKind.Null, second.GetProperty("next_cursor").ValueKind);
    }

    [Fact]
    public async Task ReadFileInTwoChunksWithChecksum()
    {
        // é is one character but two UTF-8 bytes, so limit 5 ends after héllo and next_offset is
        // the character offset 5. The second read passes the checksum back and reaches the end, so
        // its next_offset is null.
        File.WriteAllText(At("f.txt"), "héllo world");
        var first = await Call("read_file", ("path", At("f.txt")), ("limit", 5));
        Assert.Equal("héllo", Text(first, "text"));
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(At("f.txt")))), Text(first, "checksum"));
        var second = await Call("read_file", ("path", At("f.txt")), ("offset", first.GetProperty("next_offset").GetInt32()), ("checksum", Text(first, "checksum")));
        Assert.Equal(" world", Text(second, "text"));
        Assert.Equal(JsonValueKind.Null, second.GetProperty("next_offset").ValueKind);
    }

    [Fact]
    public async Task SearchFindsNamesAndLinesPassingOverBinAndLinks()
    {
        Directory.CreateDirectory(At("src")); Directory.CreateDirectory(At("bin"));
        File.WriteAllText(At("src", "Needle.txt"), "one\nneedle two\r\nthree NEEDLE\n");
        File.WriteAllText(At("bin", "needle.txt"), "needle");
        Directory.CreateSymbolicLink(At("linked"), At("src"));
        Assert.Equal([$"{At("src", "Needle.txt")}::Needle.txt"], Hits(await Call("search", ("path", Root), ("query", "nEEDLE"), ("mode", "files"))));
        var first = await Call("search", ("path", Root), ("query", "needle"), ("limit", 1));
        Assert.Equal([$"{At("src", "Needle.txt")}:2:needle two"], Hits(first));
        var second = await Call("search", ("path", Root), ("query", "needle"), ("cursor", Text(first, "next_cursor")));
        Assert.Equal([$"{At("src", "Needle.txt")}:3:three NEEDLE"], Hits(second));
        Assert.Equal(JsonValueKind.Null, second.GetProperty("next_cursor").ValueKind);
    }

    [Fact]
    public async Task CreateDirectoryMakesNestedFolders()
    {
        var created = await Call("create_directory", ("path", At("a", "b c", "ü")));
        // All three missing levels are created, and the returned name is the full path.
        Assert.Equal(At("a", "b c", "ü"), Text(created, "name"));
        Assert.True(Directory.Exists(At("a", "b c", "ü")));
    }

    [Fact]
    public async Task WriteFileCreatesThenOverwritesWithChecksum()
    {
        // No checksum is passed because the file doesn't exist yet; the overwrite then needs the
        // checksum the first write returned.
        var created = await Call("write_file", ("path", At("f.txt")), ("text", "one"));
        Assert.Equal("one", File.ReadAllText(At("f.txt")));
        await Call("write_file", ("path", At("f.txt")), ("text", "two"), ("expected_checksum", Text(created, "checksum")));
        Assert.Equal("two", File.ReadAllText(At("f.txt")));
    }

    [Fact]
    public async Task EditFileReplacesOneFragmentAndItsChecksumServesTheNextEdit()
    {
        var written = await Call("write_file", ("path", At("f.txt")), ("text", "a-b-c"));
        // Each edit's result carries the new file's checksum, which the next edit passes: a-b-c
        // becomes a-xy-c, then a-xy-z.
        var edited = await Call("edit_file", ("path", At("f.txt")), ("expected", "b"), ("replacement", "xy"), ("checksum", Text(written, "checksum")));
        await Call("edit_file", ("path", At("f.txt")), ("expected", "c"), ("replacement", "z"), ("checksum", Text(edited, "checksum")));
        Assert.Equal("a-xy-z", File.ReadAllText(At("f.txt")));
    }

    [Fact]
    public async Task RelativeAndMissingPathsAreRefused()
    {
        Assert.Equal("path_not_absolute", await Error("list_directory", ("path", "relative")));
        Assert.Equal("directory_missing", await Error("list_directory", ("path", At("missing"))));
        Assert.Equal("file_missing", await Error("read_file", ("path", At("missing"))));
        Assert.Equal("parent_missing", await Error("write_file", ("path", At("missing", "f.txt")), ("text", "")));
    }

    [Fact]
    public async Task StaleChecksumsAndBadFragmentsLeaveTheFileUnchanged()
    {
        // Every refused call below must leave a a as it was and new.txt uncreated. Read and edit
        // need the current checksum, an overwrite needs a checksum at all, and a new file takes
        // none.
        File.WriteAllText(At("f.txt"), "a a");
        var stale = new string('0', 64);
        Assert.Equal("checksum_mismatch", await Error("read_file", ("path", At("f.txt")), ("checksum", stale)));
        Assert.Equal("checksum_required", await Error("write_file", ("path", At("f.txt")), ("text", "new")));
        Assert.Equal("checksum_mismatch", await Error("write_file", ("path", At("f.txt")), ("text", "new"), ("expected_checksum", stale)));
        Assert.Equal("checksum_mismatch", await Error("write_file", ("path", At("new.txt")), ("text", "new"), ("expected_checksum", stale)));
        Assert.Equal("checksum_mismatch", await Error("edit_file", ("path", At("f.txt")), ("expected", "a"), ("replacement", "b"), ("checksum", stale)));
        var current = Text(await Call("read_file", ("path", At("f.txt"))), "checksum");
        // b is not in the text and a appears twice, so both edits are refused even with the
        // current checksum.
        Assert.Equal("fragment_not_found", await Error("edit_file", ("path", At("f.txt")), ("expected", "b"), ("replacement", "c"), ("checksum", current)));
        Assert.Equal("fragment_not_unique", await Error("edit_file", ("path", At("f.txt")), ("expected", "a"), ("replacement", "c"), ("checksum", current)));
        Assert.Equal("a a", File.ReadAllText(At("f.txt")));
        Assert.False(File.Exists(At("new.txt")));
    }

    [Fact]
    public async Task NonUtf8FileIsRefusedByReadAndSkippedBySearch()
    {
        // In Latin-1, é is the single byte E9, which is not valid UTF-8 here. Read therefore
        // refuses the file, and search counts it in skipped and finds nothing, even though needle
        // itself is plain ASCII.
        File.WriteAllBytes(At("latin1.txt"), Encoding.Latin1.GetBytes("caf\u00e9 needle"));
        Assert.Equal("not_utf8_text", await Error("read_file", ("path", At("latin1.txt"))));
        var page = await Call("search", ("path", Root), ("query", "needle"));
        Assert.Empty(Hits(page));
        Assert.Equal(1, page.GetProperty("skipped").GetInt32());
    }

    [Fact]
    public async Task BadLimitRangeQueryCursorAndModeAreRefused()
    {
        File.WriteAllText(At("f.txt"), "text");
        Assert.Equal("invalid_limit", await Error("list_directory", ("path", Root), ("limit", 0)));
        // Offset 5 lies past the end of the four-character text and is refused, while offset 4
        // would give an empty chunk.
        Assert.Equal("invalid_range", await Error("read_file", ("path", At("f.txt")), ("offset", 5)));
        Assert.Equal("invalid_query", await Error("search", ("path", Root), ("query", "")));
        Assert.Equal("invalid_cursor", await Error("search", ("path", Root), ("query", "x"), ("cursor", "next")));
        Assert.Equal("invalid_mode", await Error("search", ("path", Root), ("query", "x"), ("mode", "regex")));
    }
}
