/*
 * Wire records for file operations. Each has a Kind discriminator with a fixed default, and a
 * RequestId that ties replies, cancellations and transfer ends to their request. Errors travel as
 * raw text, a key and arguments, and ErrorText combines them on the receiving side.
 */
using System.Text.Json.Serialization;

namespace Shared;

public sealed record FileTransferEnd(int RequestId, string? Error = null,
	string? ErrorKey = null,
	Dictionary<string, string>? ErrorArgs = null)
{
	/// <summary>
	/// Because the property is init-only, a deserializer can still overwrite the default.
	/// </summary>
	public string Kind { get; init; } = "file-transfer-end";

	/// <summary>
	/// Derived from the error fields, so excluded from JSON to keep it off the wire.
	/// </summary>
	[JsonIgnore]
	public string? ErrorText => LocalizedText.ShowOptional(Error, ErrorKey, ErrorArgs);
}

public sealed record FileMkdirRequest(int RequestId, string Path)
{
	public string Kind { get; init; } = "file-mkdir-request";
}

public sealed record FileDeleteRequest(int RequestId, string Path, bool Directory)
{
	public string Kind { get; init; } = "file-delete-request";
}

public sealed record FileOperationResponse(int RequestId, string? Error = null,
	string? ErrorKey = null,
	Dictionary<string, string>? ErrorArgs = null)
{
	public string Kind { get; init; } = "file-operation-response";

	[JsonIgnore]
	public string? ErrorText => LocalizedText.ShowOptional(Error, ErrorKey, ErrorArgs);
}

public sealed record FileCancel(int RequestId)
{
	public string Kind { get; init; } = "file-cancel";
}
