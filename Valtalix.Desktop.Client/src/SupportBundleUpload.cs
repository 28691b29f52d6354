/*
 * A record carrying the identifier of an uploaded support bundle.
 */
namespace Valtalix.Desktop.Client;

public sealed record SupportBundleUpload(string BundleId);
