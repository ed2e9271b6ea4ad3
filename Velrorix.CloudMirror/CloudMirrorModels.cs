/*
 * Defines the JSON shapes this program exchanges: daemon commands and their payloads, hydration
 * fetch requests and results, the placeholder manifest, and the results and status reported on the
 * command line. These types hold only data, with no behavior or shared state. Most properties
 * carry explicit JSON names, so the wire names stay fixed even if the C# names change. The two
 * daemon request and response classes have no such attributes, so their field names depend on the
 * serializer settings used with them.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Vanara.PInvoke;

namespace Velrorix.CloudMirror;

// ---------------------------------------------------------------------------
// Daemon IPC protocol
// ---------------------------------------------------------------------------

internal sealed class DaemonCommandRequest
{
    public string RequestId { get; init; }
    public string Command { get; init; }
    /// <summary>
    /// Kept as an undecoded JSON element, so this class does not fix the payload's shape; it is
    /// null when the field is missing or null.
    /// </summary>
    public System.Text.Json.JsonElement? Payload { get; init; }
}

internal sealed class DaemonApplyPlaceholdersPayload
{
    [JsonPropertyName("rootPath")]
    public string RootPath { get; init; }

    [JsonPropertyName("entries")]
    public List<PlaceholderManifestEntry> Entries { get; init; }
}

internal sealed class DaemonSetInSyncStatePayload
{
    [JsonPropertyName("rootPath")]
    public string RootPath { get; init; }

    [JsonPropertyName("relativePath")]
    public string RelativePath { get; init; }

    [JsonPropertyName("inSync")]
    public bool? InSync { get; init; }

    [JsonPropertyName("dehydrate")]
    public bool? Dehydrate { get; init; }

    /// <summary>
    /// The pin state travels as free text rather than an enum, so its allowed values are not
    /// checked here.
    /// </summary>
    [JsonPropertyName("pinState")]
    public string PinState { get; init; }

    [JsonPropertyName("ensurePlaceholder")]
    public bool? EnsurePlaceholder { get; init; }

    [JsonPropertyName("fileIdentity")]
    public string FileIdentity { get; init; }

    [JsonPropertyName("contentVersion")]
    public string ContentVersion { get; init; }

    [JsonPropertyName("modifiedAtMs")]
    public long? ModifiedAtMs { get; init; }
}

internal sealed class DaemonSetProviderStatusPayload
{
    [JsonPropertyName("rootPath")]
    public string RootPath { get; init; }

    [JsonPropertyName("status")]
    public string Status { get; init; }
}

internal sealed class DaemonCommandResponse
{
    public string RequestId { get; init; }
    public bool Ok { get; init; }
    public string Message { get; init; }
    /// <summary>
    /// The four optional counts line up with the four outcomes of PlaceholderCreateResult, and each
    /// stays null unless it is set.
    /// </summary>
    public int? Created { get; init; }
    public int? Updated { get; init; }
    public int? Skipped { get; init; }
    public int? Failed { get; init; }
}

internal sealed class HydrationBridgeFetchRequest
{
    [JsonPropertyName("workspaceId")]
    public int WorkspaceId { get; init; }

    [JsonPropertyName("fileHash")]
    public string FileHash { get; init; } = string.Empty;

    [JsonPropertyName("contentVersion")]
    public string ContentVersion { get; init; }

    /// <summary>
    /// Offset and Length are plain longs, so a missing field reads as zero. For example, a body
    /// with only a file hash gives Offset 0 and Length 0.
    /// </summary>
    [JsonPropertyName("offset")]
    public long Offset { get; init; }

    [JsonPropertyName("length")]
    public long Length { get; init; }
}

internal sealed class HydrationFetchResult
{
    public NTStatus Status { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a result built with only a status has zero bytes rather than
    /// null.
    /// </summary>
    public byte[] Bytes { get; init; } = Array.Empty<byte>();
}

// ---------------------------------------------------------------------------
// Placeholder manifest
// ---------------------------------------------------------------------------

internal sealed class PlaceholderManifest
{
    [JsonPropertyName("entries")]
    public List<PlaceholderManifestEntry> Entries { get; init; }
}

internal sealed class PlaceholderManifestEntry
{
    [JsonPropertyName("relativePath")]
    public string RelativePath { get; init; } = string.Empty;

    [JsonPropertyName("isDirectory")]
    public bool IsDirectory { get; init; }

    [JsonPropertyName("fileSize")]
    public long FileSize { get; init; }

    [JsonPropertyName("fileIdentity")]
    public string FileIdentity { get; init; }

    [JsonPropertyName("contentVersion")]
    public string ContentVersion { get; init; }

    [JsonPropertyName("modifiedAtMs")]
    public long? ModifiedAtMs { get; init; }

    /// <summary>
    /// This is a plain bool, so an entry that omits the field reads as false.
    /// </summary>
    [JsonPropertyName("invalidateHydratedContent")]
    public bool InvalidateHydratedContent { get; init; }
}

/// <summary>
/// Gives one outcome per placeholder. The values match the Created, Updated, Skipped and Failed
/// counts in the response and result types.
/// </summary>
internal enum PlaceholderCreateResult
{
    Created,
    Updated,
    Skipped,
    Failed,
}

// ---------------------------------------------------------------------------
// CLI result / status reporting
// ---------------------------------------------------------------------------

internal sealed class CommandResult
{
    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    [JsonPropertyName("message")]
    public string Message { get; init; }

    [JsonPropertyName("rootPath")]
    public string RootPath { get; init; }

    [JsonPropertyName("created")]
    public int? Created { get; init; }

    [JsonPropertyName("updated")]
    public int? Updated { get; init; }

    [JsonPropertyName("skipped")]
    public int? Skipped { get; init; }

    [JsonPropertyName("failed")]
    public int? Failed { get; init; }

    /// <summary>
    /// Stays null unless it is set, so results that carry no running state leave this value empty.
    /// </summary>
    [JsonPropertyName("running")]
    public bool? Running { get; init; }
}

internal sealed class CloudMirrorStatusResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    [JsonPropertyName("version")]
    public string Version { get; init; }

    [JsonPropertyName("platform")]
    public string Platform { get; init; }

    /// <summary>
    /// Preset to the program's namespace name, so a response that never sets it still names the
    /// provider.
    /// </summary>
    [JsonPropertyName("provider")]
    public string Provider { get; init; } = "Velrorix.CloudMirror";

    [JsonPropertyName("capabilities")]
    public CloudMirrorCapabilities Capabilities { get; init; }

    [JsonPropertyName("message")]
    public string Message { get; init; }
}

internal sealed class CloudMirrorCapabilities
{
    /// <summary>
    /// Each capability is a plain bool, so any flag that is not set is reported as false.
    /// </summary>
    [JsonPropertyName("cfApiAvailable")]
    public bool CfApiAvailable { get; init; }

    [JsonPropertyName("onDemandPlaceholders")]
    public bool OnDemandPlaceholders { get; init; }

    [JsonPropertyName("streamingHydration")]
    public bool StreamingHydration { get; init; }

    [JsonPropertyName("placeholderSeeding")]
    public bool PlaceholderSeeding { get; init; }

    [JsonPropertyName("daemonSupported")]
    public bool DaemonSupported { get; init; }
}
