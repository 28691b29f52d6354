namespace Valtalix.Agent.Core.Registry;

/// <summary>The edited registry bytes and the kind of entry that was there
/// before the edit.</summary>
public sealed record RegistryEditResult(byte[] Bytes, RegistryEntryKind Prior);
