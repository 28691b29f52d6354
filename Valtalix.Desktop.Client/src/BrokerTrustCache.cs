using System.Collections.Concurrent;

namespace Valtalix.Desktop.Client;

/// <summary>
/// Process-wide store of broker trust grants, so a broker already verified is not re-verified on
/// every request while its image is unchanged. Age and identity checks belong to the caller
/// (BrokerTrust.Verify); this only stores, finds and evicts. Concurrent callers share it.
/// </summary>
internal static class BrokerTrustCache
{
    private static readonly ConcurrentDictionary<string, Entry> Grants = new(StringComparer.Ordinal);

    /// <summary>
    /// A grant: the file identity that was verified and when.
    /// </summary>
    internal sealed record Entry(BrokerFileIdentity Identity, DateTimeOffset VerifiedAt);

    /// <summary>
    /// The image path, publisher, process instance and file identity all take part, so a grant
    /// never carries over to another file, signer or process. Newline-separated: none of the parts
    /// holds one.
    /// </summary>
    internal static string Key(string image, string publisher, string? instance, BrokerFileIdentity? fileIdentity) =>
        string.Join('\n', image, publisher, instance ?? string.Empty, fileIdentity?.ToString() ?? string.Empty);

    internal static bool TryGet(string key, out Entry entry) =>
        Grants.TryGetValue(key, out entry!);

    internal static void Set(string key, Entry entry) => Grants[key] = entry;

    internal static void Remove(string key) => Grants.TryRemove(key, out _);
}
