/*
 * Message records for listing, downloading and uploading remote files, each carrying a RequestId
 * and a Kind tag whose default differs per record. The List, DownloadStart and UploadReady records
 * can report failure as literal Error text or as an ErrorKey with ErrorArgs, and ErrorText
 * resolves these through LocalizedText.ShowOptional.
 */
#nullable enable

using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace Shared;

public sealed record FileListResponse(
    int RequestId,
    string Path,
    IReadOnlyList<RemoteFileEntry> Entries,
    string? Error = null,
    string? ErrorKey = null,
    Dictionary<string, string>? ErrorArgs = null)
{
    /// <summary>
    /// Kind is an init property with a default rather than a constructor parameter, so instances
    /// get this tag unless an object initializer sets another.
    /// </summary>
    public string Kind { get; init; } = "file-list-response";
    /// <summary>
    /// JsonIgnore keeps the derived text out of serialization, so only Error, ErrorKey and
    /// ErrorArgs are written.
    /// </summary>
    [JsonIgnore]
    public string? ErrorText => LocalizedText.ShowOptional(Error, ErrorKey, ErrorArgs);
}

public sealed record FileDownloadRequest(int RequestId, string Path)
{
    public string Kind { get; init; } = "file-download-request";
}

public sealed record FileDownloadStart(
    int RequestId,
    string Name,
    long Size,
    string? Error = null,
    string? ErrorKey = null,
    Dictionary<string, string>? ErrorArgs = null)
{
    public string Kind { get; init; } = "file-download-start";
    [JsonIgnore]
    public string? ErrorText => LocalizedText.ShowOptional(Error, ErrorKey, ErrorArgs);
}

public sealed record FileUploadRequest(int RequestId, string Path, long Size, bool Overwrite)
{
    public string Kind { get; init; } = "file-upload-request";
}

public sealed record FileUploadReady(
    int RequestId,
    string? Error = null,
    string? ErrorKey = null,
    Dictionary<string, string>? ErrorArgs = null)
{
    public string Kind { get; init; } = "file-upload-ready";
    [JsonIgnore]
    public string? ErrorText => LocalizedText.ShowOptional(Error, ErrorKey, ErrorArgs);
}

public sealed record FileUploadComplete(int RequestId)
{
    public string Kind { get; init; } = "file-upload-complete";
}
