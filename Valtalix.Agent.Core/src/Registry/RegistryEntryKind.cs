/*
 * Three-way classification of a registry entry: missing, ours, or foreign.
 */
namespace Valtalix.Agent.Core.Registry;

public enum RegistryEntryKind
{
    Missing,
    Ours,
    Foreign,
}
