using System.Text.Json.Serialization;

namespace Valtalix.Desktop.Client;

/// <summary>
/// Source-generated metadata for the broker's wire format: camelCase members, one JSON object per
/// line. Generated, not reflected, so the client works trimmed. Public so a broker stand-in
/// speaks exactly the same wire format.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(BrokerHelloRequest))]
[JsonSerializable(typeof(BrokerGetTokenRequest))]
[JsonSerializable(typeof(BrokerRequest))]
[JsonSerializable(typeof(BrokerRevisionChangedRequest))]
[JsonSerializable(typeof(BrokerLiveAnalysisStartedRequest))]
[JsonSerializable(typeof(BrokerUploadSupportBundleRequest))]
[JsonSerializable(typeof(BrokerResponse))]
[JsonSerializable(typeof(DesktopHello))]
[JsonSerializable(typeof(AccessToken))]
[JsonSerializable(typeof(SupportBundleUpload))]
public sealed partial class BrokerJsonContext : JsonSerializerContext;
