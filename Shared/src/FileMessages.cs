using System.Text.Json.Serialization;

namespace Shared;

public sealed record RemoteFileEntry(string Name, string FullPath, bool IsDirectory, long Size, DateTime Modified)
{
    // JsonIgnore keeps the wire contract stable. These values belong to the
    // culture that renders the grid, not to the remote computer that served DTO.
    [JsonIgnore]
    public string SizeText => IsDirectory ? "—" : Format.Bytes(Size);
    [JsonIgnore]
    public string ModifiedText => Modified.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
}

public sealed record FileRootsRequest(int RequestId)
{
    /// <summary>
    /// Kind defaults outside the constructor, so every instance serializes its tag unasked.
    /// </summary>
    public string Kind { get; init; } = "file-roots-request";
}

public sealed record FileRootsResponse(
    int RequestId,
    IReadOnlyList<RemoteFileEntry> Entries,
    string DefaultPath,
    string? Error = null,
    string? ErrorKey = null,
    Dictionary<string, string>? ErrorArgs = null)
{
    public string Kind { get; init; } = "file-roots-response";

    [JsonIgnore]
    public string? ErrorText => LocalizedText.ShowOptional(Error, ErrorKey, ErrorArgs);
}

public sealed record FileListRequest(int RequestId, string Path)
{
    public string Kind { get; init; } = "file-list-request";
}
