namespace ElvaRen.Core.Storage;


/// <summary>What a trim took out, and how much space it actually gave back.</summary>
public sealed record HistoryTrim(long Removed, long BytesBefore, long BytesAfter, bool Compacted);
