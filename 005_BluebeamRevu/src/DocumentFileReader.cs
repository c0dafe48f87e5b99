using System;
using System.IO;
using System.Linq;

/// <summary>
/// Methods to parse the binary proprietary file.
/// </summary>
internal static class DocumentFileReader
{
    /// <summary>
    /// Parses the binary proprietary file.
    /// </summary>
    /// <param name="br">Input.</param>
    public static DocumentRecord[] ReadRecords(BinaryReader br)
    {
        br.ReadUInt32(); // uint unknown
        br.ReadInt64(); // long unknown
        uint entryCount = br.ReadUInt32(); // number of entries

        // A count above int.MaxValue casts to a negative number and Range throws; the caller logs
        // this and returns no records. ToArray forces every entry to be read now, in order, while
        // the reader is open.
        return Enumerable.Range(1, (int)entryCount)
            .Select(_ =>
            {
                br.ReadInt64(); // long unknown
                br.ReadBoolean(); // bool unknown

                return ReadFile(br);
            })
            .ToArray();
    }

    /// <summary>
    /// Reads file information from the input stream.
    /// </summary>
    /// <param name="br">Input stream.</param>
    private static DocumentRecord ReadFile(BinaryReader br)
    {
        // Each string is length-prefixed in BinaryReader's format and decoded with the reader's
        // UTF-8 encoding.
        var path = br.ReadString();
        var name = br.ReadString();
        var timestamp = new DateTime(br.ReadInt64());
        var length = br.ReadInt32();
        var md5 = br.ReadString();
        var sha256 = br.ReadString();

        return new DocumentRecord(
            path,
            name,
            timestamp, length,
            md5, sha256.Trim());
    }
}
