using System.Text.Json.Serialization;

namespace Valtalix.Agent.Core.Manifests;

/// <summary>
/// The manifest of a payload folder (<c>valtalix-payload.json</c>), read through
/// <see cref="PayloadJsonContext"/>. Id, product, version and files are nullable here because a
/// damaged manifest may lack them; <see cref="PayloadFolder.Open"/> refuses such a manifest.
/// </summary>
public sealed record PayloadManifest(
    int Schema,
    string? Id,
    string? Product,
    string? Version,
    bool Stub,
    string? TargetVersions,
    int[]? BrokerProtocols,
    PayloadRegistration Registration,
    PayloadFile[]? Files,
    PayloadExpectedFile[]? ExpectedFiles = null,
    PayloadRuntime? Runtime = null);

/// <summary>One file of the payload: its path relative to the folder, its SHA-256 as hex and,
/// when given, its size in bytes.</summary>
public sealed record PayloadFile(string Path, string Sha256, long? Size = null);

/// <summary>A file the payload expects beside its own files. Only a required one that is absent is a
/// problem.</summary>
public sealed record PayloadExpectedFile(string Path, bool Required = true);

/// <summary>How the payload is registered with its host: the strategy, and for Altium the
/// extension's identity that AltiumSystemExtension writes.</summary>
public sealed record PayloadRegistration(
    string Strategy,
    string? Hrid = null,
    string? Guid = null,
    string? VersionGuid = null,
    string? CreatedBy = null,
    string? CategoryGuid = null,
    string? Title = null,
    string? ShortDescription = null,
    string? LongDescription = null);

/// <summary>The runtime the payload runs on. A manifest may give one framework as a string or
/// several as an array.</summary>
public sealed record PayloadRuntime(
    string Kind,
    [property: JsonConverter(typeof(StringOrStringArrayConverter))] IReadOnlyList<string> Framework,
    string? Version,
    string? Arch,
    string Path);

/// <summary>The Altium extension identity on its own, as the manifest context serializes it.</summary>
public sealed record AltiumRegistrationDetails(
    string Hrid,
    string? Guid,
    string? VersionGuid,
    string? CreatedBy,
    string? CategoryGuid,
    string? Title,
    string? ShortDescription,
    string? LongDescription);
