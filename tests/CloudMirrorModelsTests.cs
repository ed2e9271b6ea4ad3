/*
 * Pins down the JSON shape of the cloud-mirror models under System.Text.Json's default options. It
 * checks how a daemon request's untyped Payload can be read as different payload types, which
 * defaults missing manifest fields keep, and the exact names, order and nulls written for results,
 * status and hydration fetch requests. Each test builds its input inline and shares no state.
 */
using System.Text.Json;
using Velrorix.CloudMirror;
using Xunit;

namespace Velrorix.Tests;

public class CloudMirrorModelsTests
{
    [Fact]
    public void DaemonRequestPayloadReadsAsEitherPayload()
    {
        // This one payload carries fields of both the in-sync and the apply-placeholders payloads,
        // so the same element can be read as either type below.
        string json = """
            {"RequestId":"r1","Command":"setInSyncState",
             "Payload":{"rootPath":"/drive","relativePath":"a/b.txt","inSync":true,"modifiedAtMs":42,
                        "entries":[{"relativePath":"a","isDirectory":true},{"relativePath":"a/b.txt","fileSize":7}]}}
            """;

        DaemonCommandRequest request = JsonSerializer.Deserialize<DaemonCommandRequest>(json);
        Assert.Equal("r1", request.RequestId);
        Assert.Equal("setInSyncState", request.Command);

        // Payload is a raw JsonElement, so reading it as one payload type ignores the fields that
        // type lacks. Fields absent from the JSON, such as dehydrate, are expected back as null.
        DaemonSetInSyncStatePayload inSync = request.Payload.Value.Deserialize<DaemonSetInSyncStatePayload>();
        Assert.Equal("/drive", inSync.RootPath);
        Assert.Equal("a/b.txt", inSync.RelativePath);
        Assert.True(inSync.InSync);
        Assert.Equal(42, inSync.ModifiedAtMs);
        Assert.Null(inSync.Dehydrate);
        Assert.Null(inSync.PinState);
        Assert.Null(inSync.EnsurePlaceholder);

        DaemonApplyPlaceholdersPayload apply = request.Payload.Value.Deserialize<DaemonApplyPlaceholdersPayload>();
        Assert.Equal("/drive", apply.RootPath);
        Assert.Equal(2, apply.Entries.Count);
        Assert.True(apply.Entries[0].IsDirectory);
        Assert.Equal(7, apply.Entries[1].FileSize);
    }

    [Fact]
    public void ManifestEntryWithoutRelativePathKeepsEmptyDefault()
    {
        string json = """
            {"entries":[{"relativePath":"docs/a.txt","fileIdentity":"id-1","contentVersion":"v2","invalidateHydratedContent":true},
                        {"fileSize":3}]}
            """;

        PlaceholderManifest manifest = JsonSerializer.Deserialize<PlaceholderManifest>(json);

        PlaceholderManifestEntry first = manifest.Entries[0];
        Assert.Equal("docs/a.txt", first.RelativePath);
        Assert.Equal("id-1", first.FileIdentity);
        Assert.Equal("v2", first.ContentVersion);
        Assert.True(first.InvalidateHydratedContent);
        Assert.Null(first.ModifiedAtMs);
        // A missing relativePath is expected to give an empty string, not null.
        Assert.Equal(string.Empty, manifest.Entries[1].RelativePath);
        Assert.Equal(3, manifest.Entries[1].FileSize);
    }

    [Fact]
    public void ResultsAreWrittenUnderTheirDeclaredNames()
    {
        var result = new CommandResult { Ok = true, RootPath = "/drive", Created = 2, Running = false };
        // The expected string fixes camelCase names and declaration order. It also requires unset
        // nullable fields to be written as null rather than left out.
        Assert.Equal(
            """{"ok":true,"message":null,"rootPath":"/drive","created":2,"updated":null,"skipped":null,"failed":null,"running":false}""",
            JsonSerializer.Serialize(result));

        var status = new CloudMirrorStatusResponse
        {
            Ok = true,
            Version = "1.0",
            Capabilities = new CloudMirrorCapabilities { CfApiAvailable = true, DaemonSupported = true }
        };
        JsonElement written = JsonSerializer.SerializeToElement(status);
        // provider and streamingHydration are never set above, so these checks cover values the
        // status type supplies itself.
        Assert.Equal("Velrorix.CloudMirror", written.GetProperty("provider").GetString());
        Assert.Equal("1.0", written.GetProperty("version").GetString());
        JsonElement capabilities = written.GetProperty("capabilities");
        Assert.True(capabilities.GetProperty("cfApiAvailable").GetBoolean());
        Assert.False(capabilities.GetProperty("streamingHydration").GetBoolean());
        Assert.True(capabilities.GetProperty("daemonSupported").GetBoolean());

        var fetch = new HydrationBridgeFetchRequest { WorkspaceId = 9, ContentVersion = "v3", Offset = 4096, Length = 512 };
        // fileHash is never set and is expected to be written as an empty string.
        Assert.Equal(
            """{"workspaceId":9,"fileHash":"","contentVersion":"v3","offset":4096,"length":512}""",
            JsonSerializer.Serialize(fetch));
    }
}
