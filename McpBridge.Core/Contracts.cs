namespace McpBridge.Core;

/// <summary>
/// A null NextOffset gives no further position to resume reading from.
/// </summary>
public sealed record FileChunk(string Path, string Checksum, string Text, int Offset, int? NextOffset);
public sealed record FileEntry(string Name, bool Directory);
public sealed record DirectoryPage(FileEntry[] Entries, string? NextCursor);
public sealed record SearchHit(string Path, int? Line, string Text);
/// <summary>
/// Incomplete and Skipped report a partial search run alongside the returned hits.
/// </summary>
public sealed record SearchPage(SearchHit[] Hits, string? NextCursor, bool Incomplete, int Skipped);
public sealed record OutputChunk(long Cursor, string Channel, string Text);
public sealed record TaskInfo(string Id, string State, int? ExitCode, string? Error, DateTime Created, bool Stopping);
/// <summary>
/// Dropped: output before the requested cursor was already dropped. More: retained output is left
/// to fetch from NextCursor.
/// </summary>
public sealed record TaskPage(TaskInfo Task, OutputChunk[] Chunks, long NextCursor, long FirstCursor, bool Dropped, bool More);
