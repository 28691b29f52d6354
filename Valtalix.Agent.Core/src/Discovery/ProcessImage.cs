/*
 * Immutable value record that pairs a name with a path; record equality compares both strings.
 */
namespace Valtalix.Agent.Core.Discovery;

public sealed record ProcessImage(string Name, string Path);
