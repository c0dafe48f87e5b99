using System;

/// <summary>
/// Contents of Revu's cache file.
/// </summary>
internal class DocumentRecord
{
    /// <summary>
    /// File name with extension.
    /// </summary>
    private readonly string name;

    /// <summary>
    /// Containing folder.
    /// </summary>
    private readonly string path;

    /// <summary>
    /// Last open time in ticks.
    /// </summary>
    private readonly DateTime lastModifiedTimestamp;

    private readonly int length;

    private readonly string? md5;

    private readonly string? sha256;

    /// <inheritdoc cref="path"/>
    public string DirectoryPath => this.path;

    /// <inheritdoc cref="name"/>
    public string FileName => this.name;

    /// <inheritdoc cref="lastModifiedTimestamp"/>
    public DateTime LastWriteTimeUtc => this.lastModifiedTimestamp;

    public int Length => this.length;

    public string? Md5 => this.md5;

    public string? Sha256 => this.sha256;

    /// <summary>
    /// Values are stored as given, without validation. ReadFile passes them straight from the cache
    /// entry, with sha256 already trimmed.
    /// </summary>
    public DocumentRecord(string path,
        string name,
        DateTime lastModifiedTimestamp,
        int length,
        string? md5,
        string? sha256)
    {
        this.path = path;
        this.name = name;
        this.lastModifiedTimestamp = lastModifiedTimestamp;
        this.length = length;
        this.md5 = md5;
        this.sha256 = sha256;
    }
}
