using Valtalix.Agent.Core.Json;
using Valtalix.Agent.Core.Registry;

namespace Valtalix.Agent.Core.Manifests;

/// <summary>
/// The manifest of what is installed for a product when no payload folder was given, so verify
/// and uninstall can still work against it.
/// </summary>
public static class InstalledPayload
{
    /// <summary>
    /// With a receipt: its payload id, version and files. Without one: the product's own payload id
    /// (<c>valtalix-</c> and the product), version "0.0.0" and no files, which plans as not
    /// installed. The registration is always the product's own.
    /// </summary>
    public static PayloadManifest FromReceipt(string product, InstallReceipt? receipt)
    {
        var manifest = new PayloadManifest(1, "valtalix-" + product, product, "0.0.0", false, null, null, Registration(product), []);
        return receipt is null
            ? manifest
            : manifest with { Id = receipt.PayloadId, Version = receipt.Version, Files = [.. receipt.Files] };
    }

    private static PayloadRegistration Registration(string product)
    {
        if (product != "altium-designer")
            return new PayloadRegistration("cap-autoload");
        var altium = AltiumRegistration.Default;
        return new PayloadRegistration(
            "altium-system-extension", altium.Hrid, altium.Guid, altium.Guid, null, null,
            altium.Title, altium.ShortDescription, altium.LongDescription);
    }
}
